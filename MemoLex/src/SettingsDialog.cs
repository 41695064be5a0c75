/*
 * Builds the settings window: a navigation list of page titles on the left, a host on the right
 * that shows the selected page's scroll viewer, and a status line under the host for errors and
 * notices. Every page is made through the local Page helper, which records its title and viewer in
 * one list. That list is later put into navigation order, and selecting an item swaps the matching
 * viewer into the host. Most edits feed a shared pending-area mask through Settle, which restarts
 * a short timer; CommitSettings writes only the flagged areas to the preferences and saves them,
 * on each timer tick and again while the window is closing. The close-action choice skips the
 * timer and is saved at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

internal static class SettingsDialog
{
    internal const string RepositoryUrl = "https://github.com/VelvoVex/MemoLex";
    internal const string HomepageUrl = "https://homepage.example/";
    internal const string QuarkDownloadUrl = "https://homepage.example/quark.html";
    internal const string FeedbackEmail = "feedback@mail.example";
    internal const string FeedbackQqGroup = "123456789";
    internal const string BugReportUrl = "https://github.com/VelvoVex/MemoLex/issues/new?template=bug_report.yml";
    internal const string FeatureRequestUrl = "https://github.com/VelvoVex/MemoLex/issues/new?template=feature_request.yml";
    internal const string IndependenceNotice = "本软件为个人开发的非官方工具，与「墨墨背单词」无隶属关系。";

    internal static string Version => typeof(SettingsDialog).Assembly
        .GetName().Version?.ToString(3) ?? "2.4.0";

    /// <summary>
    /// The values are distinct powers of two, so areas combine into one mask. For example, General
    /// | Shortcuts is 5, and HasFlag can test each bit on its own.
    /// </summary>
    [Flags]
    private enum SettingsArea
    {
        None = 0,
        General = 1,
        Hover = 2,
        Shortcuts = 4
    }

    /// <summary>
    /// Supplies the navigation icon glyph for a page title. The template binds each list item,
    /// which is the plain title string, through this converter.
    /// </summary>
    private sealed class SettingsNavIconConverter : IValueConverter
    {
        /// <summary>
        /// Keys must match the titles passed to Page exactly; a title that is missing here falls
        /// back to the default glyph in Convert.
        /// </summary>
        private static readonly Dictionary<string, string> Icons = new()
        {
            ["常规"] = "\uE713",
            ["墨墨账号"] = "\uE77B",
            ["鼠标取词"] = "\uE8B0",
            ["快捷键"] = "\uE765",
            ["软件更新"] = "\uE896",
            ["缓存"] = "\uE74D",
            ["反馈"] = "\uE90A",
            ["关于与赞助"] = "\uE946"
        };

        /// <summary>
        /// Input that is not a string, or a title with no entry, gets the same glyph as the general
        /// page.
        /// </summary>
        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            value is string title && Icons.TryGetValue(title, out var icon) ? icon : "\uE713";

        /// <summary>
        /// The icon binding only flows from title to glyph, so converting back is never supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Builds the window and shows it modally, so this call returns only after the window closes.
    /// By then the Closing handler has committed any pending changes. No startup registration is
    /// passed, so Build creates its default one.
    /// </summary>
    public static void Edit(Window owner, TokenStore store, Preferences preferences,
        Func<Dictionary<string, string>, string?>? validateShortcuts = null,
        Func<Task>? accountChanged = null, string? initialPage = null,
        UpdateManager? updates = null, Action? startOnboarding = null, Action? settingsChanged = null,
        CacheMaintenanceHost? cacheMaintenance = null)
        => Build(owner, store, preferences, validateShortcuts, accountChanged: accountChanged,
            initialPage: initialPage, updates: updates, startOnboarding: startOnboarding,
            settingsChanged: settingsChanged, cacheMaintenance: cacheMaintenance).ShowDialog();

    /// <summary>
    /// Returns the window without showing it. The optional delegates and hosts decide which
    /// features are live: for example, no cacheMaintenance means no cache page, and no
    /// startOnboarding disables the onboarding button.
    /// </summary>
    internal static Window Build(Window owner, TokenStore store, Preferences preferences,
        Func<Dictionary<string, string>, string?>? validateShortcuts = null,
        IStartupRegistration? startupRegistration = null, Func<Task>? accountChanged = null,
        string? initialPage = null, UpdateManager? updates = null, Action? startOnboarding = null,
        Action? settingsChanged = null, CacheMaintenanceHost? cacheMaintenance = null)
    {
        var dialog = InputDialog.Shell(owner, "设置", out var root);
        // 主窗口较大时仍限制宽度，否则左右两栏会离得很远，像两个孤立区域。
        dialog.Width = Math.Min(980, SystemParameters.WorkArea.Width - 60);
        dialog.Height = Math.Min(740, SystemParameters.WorkArea.Height - 50);
        dialog.MinWidth = 680;
        dialog.MinHeight = 520;
        // Manual sizing keeps the fixed width and height set above instead of growing to fit the
        // content.
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.ResizeMode = ResizeMode.CanResize;
        WindowChrome.GetWindowChrome(dialog).ResizeBorderThickness = new Thickness(6);

        var body = new Grid();
        // The navigation rail has a fixed width, and the second column takes all remaining space
        // for the page host.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(172) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        InputDialog.SetBody(dialog, body);

        var navigation = new ListBox
        {
            Margin = new Thickness(10, 16, 10, 14),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 13,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        var navigationRail = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = navigation
        };
        navigationRail.SetResourceReference(Border.BackgroundProperty, "SidebarBrush");
        navigationRail.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        body.Children.Add(navigationRail);
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition());
        // Row 0 stretches for the page host. The auto-height row 1 holds the status line, so it
        // only takes space when it is visible.
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(content, 1);
        body.Children.Add(content);

        var host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        content.Children.Add(host);
        var status = InputDialog.Text("", true);
        status.Visibility = Visibility.Collapsed;
        status.Margin = new Thickness(20, 8, 20, 12);
        Grid.SetRow(status, 1);
        content.Children.Add(status);
        // Null or empty text collapses the status line, so passing null after a successful save
        // also clears an earlier error.
        void ShowStatus(string? message)
        {
            status.Text = message ?? "";
            status.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        // Opens the URL through the shell, so the user's default handler decides what launches it.
        // Any failure is caught and shown as the given error text instead of being thrown.
        void OpenUrl(string url, string error)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                ShowStatus(error);
            }
        }

        // Clipboard access can throw while another process holds the clipboard. The catch turns
        // that failure into a status message asking the user to copy by hand.
        void CopyFeedbackValue(string value, string message)
        {
            try
            {
                Clipboard.SetText(value);
                ShowStatus(message);
            }
            catch
            {
                ShowStatus("复制失败，请选中上方文字手动复制。");
            }
        }

        // Starts in creation order and is reassigned later in navigation order. Both Content and
        // the selection handler depend on each title appearing only once.
        List<(string Key, ScrollViewer View)> pages = [];

        // Returns the inner stack panel so the caller can keep adding rows, while the list records
        // the scroll viewer that wraps it. Horizontal scrolling is disabled so wrapping panels
        // reflow to the pane width instead of spilling past it.
        StackPanel Page(string title, string description)
        {
            var page = new StackPanel { Margin = new Thickness(20, 14, 20, 12) };
            var titleBlock = new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold };
            titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
            page.Children.Add(titleBlock);
            var descriptionBlock = InputDialog.Text(description);
            descriptionBlock.FontSize = 12;
            descriptionBlock.Margin = new Thickness(0, 4, 0, 14);
            page.Children.Add(descriptionBlock);
            var viewer = new ScrollViewer
            {
                Content = page,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            pages.Add((title, viewer));
            return page;
        }

        // Single throws if no page or more than one page has this title. The cache page can only
        // be looked up once it has been created.
        ScrollViewer Content(string title) => pages.Single(page => page.Key == title).View;

        var generalPage = Page("常规", "设置外观主题、关闭方式、启动选项和考试倒计时。");
        var generalGrid = new Grid();
        generalGrid.ColumnDefinitions.Add(new ColumnDefinition());
        generalGrid.ColumnDefinitions.Add(new ColumnDefinition());
        generalPage.Children.Add(generalGrid);
        // Rows 0 to 2 are used in the wide layout. Row 3 only fills when the narrow layout moves
        // the launch card below the close card.
        for (var rowIndex = 0; rowIndex < 4; rowIndex++)
            generalGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Adds the card to the general grid itself and returns the inner panel for its content.
        // The border is handed back through the out parameter so the layout pass can move the card
        // later.
        Panel GeneralCard(string title, int row, int column, int span, out Border border)
        {
            var panel = new StackPanel();
            var heading = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
            panel.Children.Add(heading);
            border = new Border { Child = panel, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 12), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
            border.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            Grid.SetRow(border, row); Grid.SetColumn(border, column); Grid.SetColumnSpan(border, span);
            generalGrid.Children.Add(border);
            return panel;
        }
        var appearanceHost = GeneralCard("外观主题", 0, 0, 2, out _);
        var themeModes = new StackPanel { Orientation = Orientation.Horizontal };
        var themeLight = new RadioButton
        {
            Content = "浅色模式",
            GroupName = "ThemeMode",
            IsChecked = preferences.ThemeMode == "light",
            Margin = new Thickness(0, 0, 22, 0)
        };
        var themeDark = new RadioButton
        {
            Content = "深色模式",
            GroupName = "ThemeMode",
            IsChecked = preferences.ThemeMode == "dark",
            Margin = new Thickness(0, 0, 22, 0)
        };
        var themeSystem = new RadioButton
        {
            Content = "跟随系统",
            GroupName = "ThemeMode",
            IsChecked = preferences.ThemeMode == "system"
        };
        themeModes.Children.Add(themeLight);
        themeModes.Children.Add(themeDark);
        themeModes.Children.Add(themeSystem);
        appearanceHost.Children.Add(themeModes);

        var countdown = GeneralCard("考试倒计时", 1, 0, 2, out _);
        var showCountdown = new CheckBox { Content = "在标题栏显示考试倒计时", IsChecked = preferences.ShowExamCountdown, Margin = new Thickness(0, 0, 0, 8) };
        countdown.Children.Add(showCountdown);
        var examFields = new WrapPanel();
        countdown.Children.Add(examFields);
        var nameColumn = new StackPanel { Width = 180, Margin = new Thickness(0, 0, 12, 0) };
        examFields.Children.Add(nameColumn);
        nameColumn.Children.Add(InputDialog.Text("考试名称"));
        var examName = new TextBox
        {
            Text = preferences.ExamName,
            MaxLength = 40,
            Margin = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(9, 6, 9, 6),
            Height = 36
        };
        nameColumn.Children.Add(examName);
        var dateColumn = new StackPanel { Width = 340 };
        examFields.Children.Add(dateColumn);
        dateColumn.Children.Add(InputDialog.Text("考试日期 · 可选择或输入"));
        // With no saved date, the picker starts 30 days after today. Nothing is stored until a
        // commit succeeds.
        var examDate = new DatePartsInput(preferences.ExamDate ?? DateTime.Today.AddDays(30));
        // The name and date fields stay editable only while the countdown box is checked. The
        // direct call after the event hooks sets the starting state from the loaded preference.
        void UpdateCountdownEnabled()
        {
            var enabled = showCountdown.IsChecked == true;
            examDate.IsEnabled = enabled;
            examName.IsEnabled = enabled;
        }
        showCountdown.Checked += (_, _) => UpdateCountdownEnabled();
        showCountdown.Unchecked += (_, _) => UpdateCountdownEnabled();
        UpdateCountdownEnabled();
        dateColumn.Children.Add(examDate);
        dialog.RegisterName("ShowExamCountdown", showCountdown);
        dialog.RegisterName("ExamName", examName);
        dialog.RegisterName("ExamDate", examDate);
        // The year, month and day parts are registered one by one as well, so each can be found by
        // name apart from the combined input.
        dialog.RegisterName("ExamDateYear", examDate.Year);
        dialog.RegisterName("ExamDateMonth", examDate.Month);
        dialog.RegisterName("ExamDateDay", examDate.Day);

        // The two radio buttons share a group name, so checking one unchecks the other. Their
        // starting states are the loaded flag and its inverse.
        var close = GeneralCard("关闭窗口", 2, 0, 1, out var closeBorder);
        var tray = new RadioButton { Content = "最小化到托盘", GroupName = "CloseAction", IsChecked = preferences.CloseToTray, Margin = new Thickness(0, 0, 0, 8) };
        var quit = new RadioButton { Content = "退出软件", GroupName = "CloseAction", IsChecked = !preferences.CloseToTray, Margin = new Thickness(0, 0, 0, 8) };
        var rememberClose = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "记住关闭方式，下次不再询问",
                TextWrapping = TextWrapping.Wrap
            },
            IsChecked = preferences.RememberCloseAction,
            Margin = new Thickness(0, 2, 0, 0)
        };
        close.Children.Add(tray); close.Children.Add(quit); close.Children.Add(rememberClose);
        var launch = GeneralCard("启动与快捷查词", 2, 1, 1, out var launchBorder);
        // 窄窗格把常规栏顶成单列时，收口到整行宽度，避免留下空洞的右半边。
        void ApplyGeneralLayout()
        {
            var narrow = generalGrid.ActualWidth < 520;
            Grid.SetColumnSpan(closeBorder, narrow ? 2 : 1);
            Grid.SetColumn(launchBorder, narrow ? 0 : 1);
            Grid.SetColumnSpan(launchBorder, narrow ? 2 : 1);
            Grid.SetRow(launchBorder, narrow ? 3 : 2);
            closeBorder.Margin = new Thickness(0, 0, narrow ? 0 : 6, 12);
            launchBorder.Margin = new Thickness(narrow ? 0 : 6, 0, 0, 12);
        }
        // Runs again on every resize, so the layout follows the pane width as the window is
        // resized.
        generalGrid.SizeChanged += (_, _) => ApplyGeneralLayout();
        ApplyGeneralLayout();
        // A caller can pass its own registration. Otherwise the default one is used.
        startupRegistration ??= new StartupRegistration();
        bool? startupEnabled = null;
        string? startupReadError = null;
        // A failed read leaves startupEnabled null. That disables the checkbox, shows the error
        // text, and makes CommitSettings skip startup changes.
        try { startupEnabled = startupRegistration.Enabled; }
        catch { startupReadError = "无法读取开机自启动状态，请检查当前用户权限。"; }
        var autoStart = new CheckBox { Content = "开机自启动", IsChecked = startupEnabled == true, IsEnabled = startupEnabled.HasValue, Margin = new Thickness(0, 0, 0, 8) };
        launch.Children.Add(autoStart);
        if (startupReadError is not null) launch.Children.Add(InputDialog.Text(startupReadError));
        var doubleCopy = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "连按两次 Ctrl+C 查词或翻译",
                TextWrapping = TextWrapping.Wrap
            },
            IsChecked = preferences.DoubleCopyEnabled,
            Margin = new Thickness(0, 4, 0, 8)
        };
        dialog.RegisterName("DoubleCopyEnabled", doubleCopy);
        launch.Children.Add(doubleCopy);
        launch.Children.Add(InputDialog.Text("选中文字后，在 750 毫秒内连按两次 Ctrl+C。"));
        // The button is disabled when no onboarding callback was supplied, which is why the click
        // handler can use the null-forgiving operator.
        var openOnboarding = new Button
        {
            Content = "查看新手引导",
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = startOnboarding is not null
        };
        openOnboarding.Click += (_, _) =>
        {
            // Close raises Closing first, so pending settings are committed here. The callback is
            // then queued on the owner's dispatcher so it runs after this click handler returns
            // instead of inside it.
            dialog.Close();
            owner.Dispatcher.BeginInvoke(startOnboarding!);
        };
        generalPage.Children.Add(openOnboarding);
        dialog.RegisterName("OpenOnboarding", openOnboarding);

        var shortcutsPage = Page("快捷键", "点击输入框后按下组合键，按 Delete 清除。");
        var shortcutInputs = new Dictionary<string, TextBox>();
        var shortcutRows = new UniformGrid { Columns = 2 };
        shortcutsPage.Children.Add(ThemeManager.SoftCard(new Border
        {
            Child = shortcutRows, Padding = new Thickness(14, 12, 2, 6), Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1)
        }));
        // Two columns at 540 pixels or wider, otherwise one, so labels and key boxes keep their
        // fixed 142-pixel input column.
        shortcutRows.SizeChanged += (_, _) => shortcutRows.Columns = shortcutRows.ActualWidth >= 540 ? 2 : 1;
        foreach (var shortcut in ShortcutDefinitions.All)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 12, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(142) });
            row.Children.Add(new TextBlock { Text = shortcut.Label, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            // A shortcut with no saved entry shows its definition's default. The box is read-only,
            // so only the Capture key handler changes its text.
            var input = new TextBox { Text = preferences.Shortcuts.GetValueOrDefault(shortcut.Id, shortcut.Default), IsReadOnly = true, Padding = new Thickness(9, 8, 9, 8), FontSize = 12, ToolTip = "按组合键，Delete 清除" };
            input.PreviewKeyDown += ShortcutGestures.Capture;
            Grid.SetColumn(input, 1);
            row.Children.Add(input);
            shortcutRows.Children.Add(row);
            // Keyed by shortcut id. CommitSettings rebuilds the id-to-text map from these boxes
            // before normalizing it.
            shortcutInputs[shortcut.Id] = input;
            dialog.RegisterName("ShortcutInput_" + shortcut.Id, input);
        }
        shortcutsPage.Children.Add(InputDialog.Text("全局快捷键可在其他软件中使用。鼠标侧键可后退或前进。"));

        var accountPage = Page("墨墨账号", "登录墨墨后可使用云词本和学习记录。");
        var disclaimer = InputDialog.Text(IndependenceNotice);
        disclaimer.FontSize = 12;
        disclaimer.Margin = new Thickness(0, 0, 0, 10);
        accountPage.Children.Add(disclaimer);
        dialog.RegisterName("AccountDisclaimer", disclaimer);
        // A caller with no account callback gets one that finishes at once, so the panel can
        // always await it.
        accountPage.Children.Add(AccountSettingsPanel.Build(dialog, store, accountChanged ?? (() => Task.CompletedTask)));

        var feedback = Page("反馈", "遇到问题或有改进建议，欢迎联系我们。");
        // Builds one card on the feedback page and registers its main button under the given name;
        // RegisterName throws if that name is already taken. It returns the button strip so the
        // caller can append extra buttons to the same row.
        WrapPanel Feedback(string title, string description, string value, string buttonLabel, string name, Action action)
        {
            var grid = new Grid { Margin = new Thickness(12), ToolTip = description };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 3) });
            // A read-only, borderless text box is used instead of a text block so the value can be
            // selected and copied by hand.
            text.Children.Add(new TextBox
            {
                Text = value,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(8, 151, 203))
            });
            grid.Children.Add(text);
            var actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            // Tag holds the shown value; some callers overwrite it afterwards.
            var button = new Button { Content = buttonLabel, Tag = value };
            button.Click += (_, _) => action();
            actions.Children.Add(button);
            dialog.RegisterName(name, button);
            feedback.Children.Add(ThemeManager.SoftCard(new Border
            {
                Child = grid,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 10)
            }));
            return actions;
        }
        // The subject is escaped with EscapeDataString so the spaces, dots and non-ASCII text in
        // it form a valid mailto query.
        var emailRow = Feedback("反馈邮箱", "通过邮件反馈问题与建议。", FeedbackEmail,
            "写邮件", "FeedbackEmailButton", () => OpenUrl("mailto:feedback@mail.example?subject=" + Uri.EscapeDataString("墨墨搜词 " + Version + " 反馈"), "无法打开邮件应用，可复制邮箱后手动发送。"));
        var copyEmail = new Button { Content = "复制邮箱", Tag = FeedbackEmail, Margin = new Thickness(8, 0, 0, 0) };
        copyEmail.Click += (_, _) => CopyFeedbackValue(FeedbackEmail, "");
        emailRow.Children.Add(copyEmail);
        dialog.RegisterName("CopyFeedbackEmail", copyEmail);
        Feedback("QQ 交流群", "复制群号，在 QQ 中搜索加入。", FeedbackQqGroup,
            "复制群号", "CopyFeedbackQq", () => CopyFeedbackValue(FeedbackQqGroup, ""));
        var issueRow = Feedback("GitHub", "提交问题或建议，查看处理进度。", "https://github.com/VelvoVex/MemoLex/issues",
            "问题反馈", "FeedbackIssueButton", () => OpenUrl(BugReportUrl, ""));
        ((Button)dialog.FindName("FeedbackIssueButton")).Tag = BugReportUrl;
        var featureRequest = new Button { Content = "功能建议", Tag = FeatureRequestUrl, Margin = new Thickness(8, 0, 0, 0) };
        featureRequest.Click += (_, _) => OpenUrl(FeatureRequestUrl, "");
        issueRow.Children.Add(featureRequest);
        dialog.RegisterName("FeedbackFeatureButton", featureRequest);

        // The page is built like the others, then its title and description are moved into a
        // two-part header below.
        var aboutPage = Page("关于与赞助", "墨墨搜词 MemoLex · " + Version);
        var aboutContent = Content("关于与赞助");
        var aboutLayout = new Grid { Margin = aboutPage.Margin };
        aboutLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        aboutLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        aboutLayout.RowDefinitions.Add(new RowDefinition());
        var mainColumn = new StackPanel();
        // ToArray takes a snapshot first, because removing children from the panel while
        // enumerating it directly would break the loop. The emptied page panel is then no longer
        // shown.
        foreach (UIElement child in aboutPage.Children.OfType<UIElement>().ToArray())
        {
            aboutPage.Children.Remove(child);
            mainColumn.Children.Add(child);
        }
        ((FrameworkElement)mainColumn.Children[1]).Margin = new Thickness(0, 4, 0, 10);
        var linkButtons = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        // FindResource throws if the application has no style with this key.
        var pill = (Style)Application.Current.FindResource("PillButton");
        // Each link button opens its own URL through OpenUrl. The URL is also kept in Tag and the
        // button is registered under the given name.
        foreach (var (label, url, name) in new[]
        {
            ("软件主页", HomepageUrl, "SupportHomepageButton"),
            ("夸克下载", QuarkDownloadUrl, "SupportQuarkButton"),
            ("GitHub", RepositoryUrl, "SupportRepositoryButton")
        })
        {
            var button = new Button { Content = label, Margin = new Thickness(6, 0, 0, 0), Tag = url, Style = pill };
            button.Click += (_, _) => OpenUrl(url, "");
            linkButtons.Children.Add(button);
            dialog.RegisterName(name, button);
        }
        // The right-docked links are added before the last child, so the title column fills
        // whatever width is left.
        var aboutHeader = new DockPanel();
        DockPanel.SetDock(linkButtons, Dock.Right);
        aboutHeader.Children.Add(linkButtons);
        aboutHeader.Children.Add(mainColumn);
        aboutLayout.Children.Add(aboutHeader);
        var aboutNotice = new StackPanel();
        Grid.SetRow(aboutNotice, 1);
        aboutLayout.Children.Add(aboutNotice);
        var aboutDisclaimer = InputDialog.Text(IndependenceNotice);
        var noticeHost = new Border
        {
            Child = aboutDisclaimer,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new CornerRadius(8)
        };
        noticeHost.SetResourceReference(Border.BackgroundProperty, "AccentWashBrush");
        aboutNotice.Children.Add(noticeHost);
        dialog.RegisterName("ProjectDisclaimer", aboutDisclaimer);
        aboutNotice.Children.Add(InputDialog.Text("如果觉得好用，欢迎为开发者发电，支持后续维护。"));
        // This row is the grid's only star-sized row, so the payment cards take all remaining
        // height below the header and notice.
        var paymentCards = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        paymentCards.ColumnDefinitions.Add(new ColumnDefinition());
        paymentCards.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetRow(paymentCards, 2);
        aboutLayout.Children.Add(paymentCards);
        // Chooses the side margins and the column for each card. Index 0 gets a 7-pixel right
        // margin, index 1 a 7-pixel left margin, so the two cards share a 14-pixel gap.
        var paymentIndex = 0;
        foreach (var (label, asset, name) in new[]
        {
            ("微信支付", "sponsor-wechat.jpg", "Wechat"),
            ("支付宝", "sponsor-alipay.jpg", "Alipay")
        })
        {
            var card = new Grid();
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.RowDefinitions.Add(new RowDefinition());
            card.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });
            // The image is sized to the bitmap's own pixels, and the Viewbox then scales it
            // uniformly to fit the card. Nearest-neighbour scaling keeps the code's edges sharp
            // instead of blurring them.
            var qrCode = PaymentCodeImages.Load(asset);
            var image = new Image
            {
                Source = qrCode,
                Width = qrCode.PixelWidth,
                Height = qrCode.PixelHeight,
                Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            var viewBox = new Viewbox { Child = image, Stretch = Stretch.Uniform };
            var button = new Button
            {
                Content = viewBox,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "点击放大收款码"
            };
            Grid.SetRow(button, 1);
            card.Children.Add(button);
            // Opens a larger copy of the code in its own modal window, owned by the settings
            // dialog.
            button.Click += (_, _) => BuildPaymentDialog(dialog, label, asset).ShowDialog();
            AutomationProperties.SetName(button, label + "收款码");
            var cardHost = new Border
            {
                Child = card,
                Padding = new Thickness(12),
                Margin = new Thickness(paymentIndex == 0 ? 0 : 7, 0, paymentIndex == 0 ? 7 : 0, 0),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1)
            };
            ThemeManager.SoftCard(cardHost);
            Grid.SetColumn(cardHost, paymentIndex++);
            paymentCards.Children.Add(cardHost);
            dialog.RegisterName(name + "PaymentImage", image);
            dialog.RegisterName("Open" + name + "Code", button);
            dialog.RegisterName(name + "PaymentCard", cardHost);
        }
        // The custom layout replaces the page panel as the viewer's content. With both scroll bars
        // disabled, the star row fills the visible height instead of scrolling.
        aboutContent.Content = aboutLayout;
        aboutContent.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        aboutContent.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

        var updatePage = Page("软件更新", "检查新版本，设置自动更新。");
        // Remembers whether the manager was created here, so the dialog disposes only a manager it
        // owns. A manager passed in by the caller is left running.
        var ownsUpdates = updates is null;
        updates ??= new UpdateManager(preferences, () => { });
        updatePage.Children.Add(updates.BuildPanel(dialog));
        if (ownsUpdates)
            dialog.Closed += (_, _) => updates.Dispose();
        dialog.RegisterName("SettingsUpdatePage", Content("软件更新"));

        // The cache page needs the main window's caches, so only a caller that supplies them gets it.
        if (cacheMaintenance is not null)
        {
            var cachePage = Page("缓存", "查看并清除本机缓存与记录，不影响墨墨云端数据。");
            cachePage.Children.Add(cacheMaintenance.BuildPanel(dialog));
            dialog.RegisterName("SettingsCachePage", Content("缓存"));
        }

        var hoverPage = Page("鼠标取词", "鼠标停在英文单词上时显示释义，移开后自动收起。");
        // The hover panel hands back applyHover, which CommitSettings calls to apply its fields.
        // It returns an error message, or null on success.
        hoverPage.Children.Add(HoverSettingsPanel.Build(dialog, preferences, out var applyHover));
        dialog.RegisterName("SettingsHoverPage", Content("鼠标取词"));

        string[] detailPages = ["常规", "墨墨账号", "鼠标取词", "快捷键", "软件更新", "缓存", "反馈", "关于与赞助"];
        // ToList runs before the assignment, so the lookups read the creation-order list. The
        // result is the navigation order, with the cache page dropped when there is no cache host.
        pages = detailPages.Where(title => title != "缓存" || cacheMaintenance is not null).Select(title => pages.Single(page => page.Key == title)).ToList();
        // The item template puts two text blocks side by side, both bound to the title string
        // itself. One passes through the converter to show an icon glyph, the other shows the
        // title as written.
        var iconTemplate = new FrameworkElementFactory(typeof(StackPanel));
        iconTemplate.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        iconTemplate.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var icon = new FrameworkElementFactory(typeof(TextBlock));
        icon.SetBinding(TextBlock.TextProperty, new Binding(".") { Converter = new SettingsNavIconConverter() });
        icon.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        icon.SetValue(TextBlock.FontSizeProperty, 14.0);
        icon.SetValue(TextBlock.WidthProperty, 20.0);
        icon.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        icon.SetValue(TextBlock.MarginProperty, new Thickness(0, 0, 8, 0));
        var caption = new FrameworkElementFactory(typeof(TextBlock));
        caption.SetBinding(TextBlock.TextProperty, new Binding("."));
        caption.SetValue(TextBlock.FontSizeProperty, 13.0);
        caption.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        iconTemplate.AppendChild(icon);
        iconTemplate.AppendChild(caption);
        navigation.ItemTemplate = new DataTemplate { VisualTree = iconTemplate };
        foreach (var page in pages)
            navigation.Items.Add(page.Key);
        // A cleared selection gives index -1 and is ignored, so the host keeps its last page.
        // Navigation items and pages share indexes because both come from the same list.
        navigation.SelectionChanged += (_, _) =>
        {
            if (navigation.SelectedIndex < 0) return;
            host.Content = pages[navigation.SelectedIndex].View;
            UiMotion.Reveal(host, 6);
        };
        // FindIndex returns -1 for a null or unknown page, and Math.Max turns that into the first
        // page. Setting the index raises the handler above, which fills the host at once.
        navigation.SelectedIndex = Math.Max(0, pages.FindIndex(page => page.Key == initialPage));
        var pending = SettingsArea.None;
        // Each Settle restarts this 275-millisecond timer, so a burst of edits is committed once,
        // about 275 milliseconds after the last change.
        var autoSaveTimer = new DispatcherTimer(DispatcherPriority.Background, dialog.Dispatcher) { Interval = TimeSpan.FromMilliseconds(275) };

        // Merges the area into the mask and restarts the timer. A radio switch that fires both
        // Unchecked and Checked therefore still leads to a single commit.
        void Settle(SettingsArea area)
        {
            pending |= area;
            autoSaveTimer.Stop();
            autoSaveTimer.Start();
        }

        void Bind(ToggleButton control, SettingsArea area)
        {
            control.Checked += (_, _) => Settle(area);
            control.Unchecked += (_, _) => Settle(area);
        }

        // Saves right away instead of through the timer, so the close behaviour is already stored
        // if the window closes next. A successful save clears the status line.
        void SaveCloseChoice()
        {
            preferences.CloseToTray = tray.IsChecked == true;
            preferences.RememberCloseAction = rememberClose.IsChecked == true;
            ShowStatus(preferences.TrySave() ? null : "暂时无法保存关闭方式，请检查本机目录权限。");
        }

        // The mask is copied and cleared before any work, so a Settle raised during the commit
        // schedules a fresh pass instead of being lost. An empty mask returns before anything is
        // saved.
        void CommitSettings()
        {
            autoSaveTimer.Stop();
            var areas = pending;
            pending = SettingsArea.None;
            if (areas == SettingsArea.None) return;
            var changed = false;
            string? error = null;
            if (areas.HasFlag(SettingsArea.General))
            {
                // Dark wins over system, and system wins over light. If no button reports checked,
                // the mode is stored as light.
                preferences.ThemeMode = themeDark.IsChecked == true ? "dark" : themeSystem.IsChecked == true ? "system" : "light";
                preferences.DoubleCopyEnabled = doubleCopy.IsChecked == true;
                ThemeManager.Apply(preferences.ThemeMode);
                // An unchecked box only turns the countdown off and keeps the stored date and
                // name. A checked box with a bad or missing date records an error and leaves all
                // three countdown preferences unchanged, while the other general settings are
                // still saved.
                if (showCountdown.IsChecked != true)
                {
                    preferences.ShowExamCountdown = false;
                }
                else if (examDate.TryGetDate(out var date, out var dateError) && date.HasValue)
                {
                    preferences.ShowExamCountdown = true;
                    preferences.ExamDate = date;
                    // A blank or whitespace-only name is stored as the default label. Any other
                    // name is trimmed first.
                    preferences.ExamName = string.IsNullOrWhiteSpace(examName.Text) ? "考试" : examName.Text.Trim();
                }
                else
                {
                    error = dateError ?? "请选择考试日期。";
                }
                // The registry of startup items is only touched when the box differs from the last
                // known state. The cached state is updated after a successful write, so the next
                // commit does not repeat it.
                if (startupEnabled.HasValue && (autoStart.IsChecked == true) != startupEnabled.Value)
                {
                    try
                    {
                        startupRegistration.SetEnabled(autoStart.IsChecked == true);
                        startupEnabled = autoStart.IsChecked == true;
                    }
                    catch
                    {
                        error = "开机自启动设置失败，请检查当前用户权限。";
                    }
                }
                changed = true;
            }
            if (areas.HasFlag(SettingsArea.Hover))
            {
                // A hover error replaces any general error. A null result keeps the earlier one.
                error = applyHover() ?? error;
                changed = true;
            }
            if (areas.HasFlag(SettingsArea.Shortcuts))
            {
                // Normalize runs before the caller's validator, so the validator only sees a
                // normalized map. Either rejection keeps the old shortcuts and leaves changed
                // untouched, so a pass that only touched shortcuts saves nothing.
                if (!ShortcutGestures.Normalize(shortcutInputs.ToDictionary(item => item.Key, item => item.Value.Text), out var shortcuts, out var shortcutError))
                {
                    error = shortcutError;
                }
                else
                {
                    var rejected = validateShortcuts?.Invoke(shortcuts);
                    if (rejected is not null)
                    {
                        error = rejected;
                    }
                    else
                    {
                        preferences.Shortcuts = shortcuts;
                        changed = true;
                    }
                }
            }
            // Saving and the change callback run once for the whole pass, even when several areas
            // changed. They run even if an error was recorded, for the areas that did apply.
            if (changed)
            {
                if (!preferences.TrySave())
                    error = "暂时无法保存设置，请检查本机目录权限。";
                settingsChanged?.Invoke();
            }
            // Only the last error of the pass is shown, and a pass with no error clears the status
            // line.
            ShowStatus(error);
        }

        // Radio buttons only need Checked: in a group, a switch raises Checked on the newly chosen
        // one. The checkbox needs both events to catch being cleared.
        tray.Checked += (_, _) => SaveCloseChoice();
        quit.Checked += (_, _) => SaveCloseChoice();
        rememberClose.Checked += (_, _) => SaveCloseChoice();
        rememberClose.Unchecked += (_, _) => SaveCloseChoice();
        foreach (ToggleButton control in new ToggleButton[] { showCountdown, autoStart, doubleCopy, themeLight, themeDark, themeSystem })
            Bind(control, SettingsArea.General);
        examName.TextChanged += (_, _) => Settle(SettingsArea.General);
        // Each date part is watched for both picked selections and typed text. The typed text
        // arrives as the routed text-changed event bubbling up from inside the part.
        foreach (var part in new[] { examDate.Year, examDate.Month, examDate.Day })
        {
            part.SelectionChanged += (_, _) => Settle(SettingsArea.General);
            part.AddHandler(TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler((_, _) => Settle(SettingsArea.General)));
        }
        // These controls are looked up by name on the dialog. A cast throws if a name is missing
        // or belongs to a control of another type.
        foreach (var name in new[] { "HoverLookupEnabled", "HoverTranslucent", "HoverAutoAdd", "HoverNearest", "HoverCtrl", "HoverAlt", "HoverShift" })
            Bind((CheckBox)dialog.FindName(name), SettingsArea.Hover);
        ((TextBox)dialog.FindName("HoverDelayMs")).TextChanged += (_, _) => Settle(SettingsArea.Hover);
        ((ComboBox)dialog.FindName("HoverFontSize")).SelectionChanged += (_, _) => Settle(SettingsArea.Hover);
        foreach (var input in shortcutInputs.Values) input.TextChanged += (_, _) => Settle(SettingsArea.Shortcuts);

        // The same commit runs on a timer tick and on closing. The Closing run catches edits made
        // within the last 275 milliseconds, and with nothing pending it returns at once.
        autoSaveTimer.Tick += (_, _) => CommitSettings();
        dialog.Closing += (_, _) => CommitSettings();
        // Registers the remaining controls and page viewers so they can be found by name on the
        // returned window.
        foreach (var (name, field) in new (string Name, FrameworkElement Field)[]
        {
            ("RememberCloseAction", rememberClose),
            ("StartWithWindows", autoStart),
            ("SettingsStatus", status),
            ("SettingsNav", navigation),
            ("SettingsPageHost", host),
            ("SettingsGeneralPage", Content("常规")),
            ("SettingsShortcutsPage", Content("快捷键")),
            ("SettingsAccountPage", Content("墨墨账号")),
            ("SettingsFeedbackPage", Content("反馈")),
            ("SettingsSupportPage", Content("关于与赞助")),
            ("SponsorPaymentCards", paymentCards)
        })
        {
            dialog.RegisterName(name, field);
        }
        return dialog;
    }

    /// <summary>
    /// Loads the code asset again for a separate window sized to the work area: at most 640 by 880,
    /// less on small screens. Uniform stretch fits the whole code inside the margins, and
    /// nearest-neighbour scaling keeps its edges sharp.
    /// </summary>
    internal static Window BuildPaymentDialog(Window owner, string label, string asset)
    {
        var dialog = InputDialog.Shell(owner, label + " · 为开发者发电", out var root);
        dialog.Width = Math.Min(640, SystemParameters.WorkArea.Width - 60);
        dialog.Height = Math.Min(880, SystemParameters.WorkArea.Height - 50);
        dialog.SizeToContent = SizeToContent.Manual;
        var image = new Image
        {
            Source = PaymentCodeImages.Load(asset),
            Stretch = Stretch.Uniform,
            Margin = new Thickness(12)
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        InputDialog.SetBody(dialog, image);
        return dialog;
    }
}
