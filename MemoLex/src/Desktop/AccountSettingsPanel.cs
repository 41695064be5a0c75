/*
 * Builds the account settings view as a tree of WPF elements and wires all of its behavior through
 * closures over a few local variables. Refresh rebuilds the account list, buttons and headline
 * from the token store, and a two-second timer calls it while the view is loaded. User actions go
 * through Mutate or Login: each sets the shared busy flag, calls the store or a dialog, refreshes,
 * and then awaits the changed callback. A separate expander checks a pasted token against the API
 * before saving it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MemoLex.Services;

namespace MemoLex.Desktop;

static class AccountSettingsPanel
{
    /// <summary>
    /// owner hosts the login and confirmation dialogs and receives the registered element names.
    /// changed is awaited after each successful switch, rename, removal, logout, login or import.
    /// </summary>
    internal static FrameworkElement Build(Window owner, TokenStore store, Func<Task> changed)
    {
        var root = new StackPanel();
        var header = new StackPanel();
        var headline = new TextBlock
        {
            FontSize = 15.5, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(14, 43, 64)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 10)
        };
        header.Children.Add(headline);
        var login = new Button { Content = "登录或添加账号", Style = (Style)Application.Current.FindResource("AccentButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(login);
        header.Children.Add(new TextBlock { Text = "选择账号即可切换", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(91, 122, 145)), Margin = new Thickness(0, 0, 0, 6) });
        var accounts = new ComboBox { MinHeight = 35, Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(accounts);
        var actions = new WrapPanel();
        header.Children.Add(actions);
        // Button adds each button to the actions panel, so the order of these calls sets their
        // left-to-right order, and actions must exist before the first call.
        var relogin = Button("重新登录");
        var logout = Button("退出登录");
        var remove = Button("移除账号");
        var edit = new DockPanel { Margin = new Thickness(0, 2, 0, 6) };
        var rename = new Button { Content = "保存账号名称", Margin = new Thickness(10, 0, 0, 0), Height = 36, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(rename, Dock.Right); edit.Children.Add(rename);
        var name = new TextBox { MaxLength = 80, Padding = new Thickness(10, 6, 10, 6), Height = 36, VerticalAlignment = VerticalAlignment.Center, ToolTip = "给账号起一个方便区分的名称" };
        edit.Children.Add(name);
        header.Children.Add(edit);
        var status = InputDialog.Text("", true); status.Margin = new Thickness(0, 6, 0, 2); header.Children.Add(status);
        var note = InputDialog.Text("登录信息加密保存在本机，过期后请重新登录。", false); note.FontSize = 11.5; header.Children.Add(note);
        root.Children.Add(ThemeManager.SoftCard(new Border { Child = header, Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 0, 12), CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1) }));

        var advanced = new StackPanel();
        advanced.Children.Add(InputDialog.Text("可从墨墨 App 的「开放 API」复制授权，在你自己的电脑上分别导入同一份有效授权。", false));
        var secret = new PasswordBox { MaxLength = 512, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 10, 0, 10) };
        advanced.Children.Add(secret);
        var import = new Button { Content = "验证并导入", Style = (Style)Application.Current.FindResource("AccentButton"), HorizontalAlignment = HorizontalAlignment.Left };
        advanced.Children.Add(import);
        root.Children.Add(new Expander { Header = "导入已有的 API 授权", Content = advanced, Margin = new Thickness(0, 2, 0, 0) });

        // busy blocks overlapping mutations, logins and imports; refreshing marks selection
        // changes made by Refresh so they never trigger a switch; lastSnapshot holds the last account
        // snapshot so the timer only rebuilds the list when something changed.
        var busy = false; var lastSnapshot = ""; bool refreshing = false;
        accounts.SelectionChanged += async (_, _) =>
        {
            // The name box follows the selection even for changes made by Refresh, because this
            // runs before the early return below.
            name.Text = ((SavedAccount?)accounts.SelectedItem)?.Name ?? "";
            UpdateState();
            if (refreshing || busy) return;
            // Only an account that is logged in and not already active causes a switch. Choosing
            // one that needs login just selects it, so the relogin button can act on it.
            if (accounts.SelectedItem is SavedAccount { NeedsLogin: false, Active: false } selected)
                await Mutate(() => store.SwitchAccount(selected.Id));
        };
        login.Click += async (_, _) => await Login(null);
        relogin.Click += async (_, _) => await Login((SavedAccount?)accounts.SelectedItem);
        logout.Click += async (_, _) => await Mutate(() => store.LogoutActive());
        rename.Click += async (_, _) => { if (accounts.SelectedItem is SavedAccount account) await Mutate(() => store.RenameAccount(account.Id, name.Text)); };
        remove.Click += async (_, _) =>
        {
            if (accounts.SelectedItem is SavedAccount account && InputDialog.Confirm(owner, "移除账号", $"移除账号「{account.Name}」的登录信息？本地助记和查词历史会保留。", "移除", "取消"))
                await Mutate(() => store.RemoveAccount(account.Id));
        };
        import.Click += async (_, _) =>
        {
            if (busy || string.IsNullOrWhiteSpace(secret.Password)) return;
            busy = true; UpdateState(); status.Text = "正在验证墨墨授权…";
            try
            {
                var token = secret.Password.Trim();
                // The candidate token is tested through a throwaway client backed by an in-memory
                // store, so nothing is saved unless the lookup returns a result.
                using var api = new MaiMemoClient(TokenStore.InMemory(token));
                if (await api.ResolveWordAsync("hello") is null) throw new MaiMemoException("未能确认授权。");
                // The password box is cleared only after a successful save. On any failure the
                // pasted text stays for correction.
                store.SaveToken(token); secret.Clear(); await changed(); status.Text = "账号已导入并保存。";
            }
            catch { status.Text = "授权未通过验证，请检查 Token、权限和网络。"; }
            finally { busy = false; Refresh(true); }
        };
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        async Task Mutate(Action mutation)
        {
            // An action that arrives while another one runs is dropped, not queued.
            if (busy) return; busy = true; UpdateState();
            // Argument and invalid-operation errors show their own message in the status line; any
            // other exception shows a generic network hint instead.
            try { mutation(); Refresh(true); await changed(); status.Text = "账号已更新。"; }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { status.Text = exception.Message; }
            catch { status.Text = "未能更新账号信息，请检查网络后重试。"; }
            finally { busy = false; Refresh(true); }
        }
        async Task Login(SavedAccount? target)
        {
            if (busy) return;
            busy = true; UpdateState();
            // Only a dialog result of true counts as success and triggers the refresh and
            // callback; false or null just falls through to the final refresh.
            try { if (new OfficialLoginWindow(owner, store, target).ShowDialog() == true) { Refresh(true); await changed(); status.Text = "登录成功，已记住此账号。"; } }
            catch { status.Text = "登录未完成，请稍后重试。"; }
            finally { busy = false; Refresh(true); }
        }
        SavedAccount? Current() => accounts.SelectedItem as SavedAccount;
        Button Button(string text)
        {
            var button = new Button { Content = text, Padding = new Thickness(11, 6, 11, 6), FontSize = 12, Margin = new Thickness(0, 0, 8, 10) };
            actions.Children.Add(button);
            return button;
        }
        void UpdateState()
        {
            var selected = Current();
            login.IsEnabled = !busy; accounts.IsEnabled = !busy;
            relogin.IsEnabled = !busy && selected is not null;
            // Logout depends on whether the store holds a token, not on which entry is selected.
            logout.IsEnabled = !busy && store.HasToken;
            remove.IsEnabled = !busy && selected is not null;
            rename.IsEnabled = !busy && selected is not null;
            import.IsEnabled = !busy;
        }
        void Refresh(bool force = false)
        {
            // Any store error is shown in the status line and disables the selection-based
            // buttons, instead of escaping into the timer or event handler.
            try
            {
                var list = store.GetAccounts();
                // For example, two accounts give "1:Work:True:False;2:Home:False:True". Any change
                // to an id, name, active flag or login state alters the string.
                var snapshot = string.Join(";", list.Select(a => $"{a.Id}:{a.Name}:{a.Active}:{a.NeedsLogin}"));
                var active = list.FirstOrDefault(a => a.Active);
                // When the snapshot is unchanged and not forced, the list is left alone so the
                // selection isn't reset on every tick. The headline and button states are still
                // updated below.
                if (force || lastSnapshot != snapshot)
                {
                    var prior = Current()?.Id; lastSnapshot = snapshot;
                    refreshing = true;
                    try
                    {
                        accounts.ItemsSource = list;
                        // The active account wins. With none active, the previous selection is
                        // kept only if it still exists and needs login, so relogin stays usable;
                        // otherwise nothing is selected.
                        accounts.SelectedItem = active ?? list.FirstOrDefault(a => a.Id == prior && a.NeedsLogin);
                    }
                    finally { refreshing = false; }
                }
                headline.Text = active is not null ? "当前账号：" + active.Name : store.HasExpiredSession ? "登录已失效，请重新登录" : "还未登录墨墨账号";
                UpdateState();
            }
            catch { status.Text = "无法加载已保存的账号，请稍后重试。"; relogin.IsEnabled = remove.IsEnabled = rename.IsEnabled = false; }
        }
        // Fills the list once before the view is shown; the timer starts only when root is loaded.
        Refresh(true);
        // Names go into the owner's name scope so these elements can be found by name. WPF throws
        // if a name is already registered there.
        foreach (var item in new (string Name, FrameworkElement Element)[] {
            ("AccountList", accounts), ("OfficialLoginButton", login), ("ReloginButton", relogin),
            ("LogoutAccountButton", logout), ("AccountStatus", headline)})
            owner.RegisterName(item.Name, item.Element);
        // Ticks that arrive while an action runs are skipped. Otherwise a non-forced refresh picks
        // up store changes not made through this panel.
        timer.Tick += (_, _) => { if (!busy) Refresh(); };
        root.Loaded += (_, _) => timer.Start();
        root.Unloaded += (_, _) => timer.Stop();
        return root;
    }
}
