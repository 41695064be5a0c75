/*
 * Hosts a dictionary page in an embedded WebView2 control inside a resizable dialog, with back,
 * forward, reload, an address line, a status line and a button that hands the current address to
 * an external browser. The constructor builds the layout and wires the clicks. When
 * initializeBrowser is set, Loaded starts InitializeAsync, which resolves a browser runtime,
 * creates an in-private profile and limits navigation to pages HaiciDictionary.IsPage accepts.
 * Without a runtime, the install button appears, and InstallBrowserAsync installs one and then
 * retries InitializeAsync. Closing sets _closed and cancels _cancel, which the async steps check
 * after their awaits.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace MemoLex.Desktop;

/// <summary>Embedded Haici page, able to move between its own words.</summary>
internal sealed class HaiciDictionaryWindow
{
    private readonly WebView2 _browser = new();
    private readonly TextBlock _status = InputDialog.Text("正在打开海词词典…", true);
    private readonly TextBlock _address = InputDialog.Text("", false);
    private readonly Button _back;
    private readonly Button _forward;
    private readonly Button _installBrowser = new() { Content = "安装网页组件", Visibility = Visibility.Collapsed, Margin = new(10, 0, 0, 0) };
    /// <summary>
    /// Cancelled when the window closes, so a running install stops.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    private readonly Action<Uri> _openBrowser;
    private readonly Func<BrowserRuntimeChoice?> _resolveRuntime;
    /// <summary>
    /// The word's own page, set only by the constructor and ShowWord; InitializeAsync navigates
    /// here, while CurrentUri follows later navigation.
    /// </summary>
    private Uri _entry;
    /// <summary>
    /// _initializing guards against overlap: Loaded, a reload click and a finished install can each
    /// call InitializeAsync while an earlier call is still awaiting.
    /// </summary>
    private bool _closed, _initializing;

    internal Window Window { get; }
    internal Uri CurrentUri { get; private set; }

    /// <summary>
    ///   The test constructor skips the native browser (which exists in no
    ///   test harness) but runs this very construction, so no panel it
    ///   assumes can be missing. The two injections keep it away from the
    ///   network and the desktop's real default browser.
    /// </summary>
    internal HaiciDictionaryWindow(Window owner, string word, bool initializeBrowser = true,
        Action<Uri>? openBrowser = null, Func<BrowserRuntimeChoice?>? runtimeResolver = null)
    {
        // The external-browser button uses CurrentUri, so it opens whatever page is on screen
        // rather than the word's first page.
        _entry = CurrentUri = HaiciDictionary.WordUri(word);
        _openBrowser = openBrowser ?? HaiciDictionary.OpenBrowser;
        _resolveRuntime = runtimeResolver ?? BrowserRuntime.Resolve;
        Window = InputDialog.Shell(owner, "海词词典", out _);
        Window.Title = $"海词词典 · {word} · 墨墨搜词";
        // Example: a 1366×728 work area gives Width = min(1000, 1316) = 1000 and Height = min(800,
        // 678) = 678.
        Window.Width = Math.Min(1000, SystemParameters.WorkArea.Width - 50);
        Window.Height = Math.Min(800, SystemParameters.WorkArea.Height - 50);
        Window.MinWidth = 640; Window.MinHeight = 460;
        Window.SizeToContent = SizeToContent.Manual;
        Window.ResizeMode = ResizeMode.CanResize;
        WindowChrome.GetWindowChrome(Window).ResizeBorderThickness = new(6);

        // Rows: toolbar at natural height, browser filling the rest (the default star height),
        // status at natural height.
        var grid = new Grid();
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new());
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });

        // The toolbar keeps history, address and the always-working external
        // browser shortcut, so a broken embedded stack still leaves the word
        // one click away.
        var toolbar = new DockPanel { Margin = new(14, 10, 14, 10) };
        var openBrowserButton = new Button { Content = "用默认浏览器打开", Margin = new(10, 0, 0, 0) };
        openBrowserButton.Click += (_, _) =>
        {
            // The catch turns any failure into a status message instead of an exception escaping
            // the click handler.
            try { _openBrowser(CurrentUri); }
            catch { _status.Text = "无法打开默认浏览器，请检查系统的浏览器设置。"; }
        };
        // Docked right and added first, so it claims the right edge; the address, added last
        // without a dock, fills the middle because a DockPanel stretches its last child.
        DockPanel.SetDock(openBrowserButton, Dock.Right);
        toolbar.Children.Add(openBrowserButton);
        _back = new Button { Content = "←", ToolTip = "后退", IsEnabled = false, Margin = new(0, 0, 6, 0) };
        _forward = new Button { Content = "→", ToolTip = "前进", IsEnabled = false, Margin = new(0, 0, 6, 0) };
        var reload = new Button { Content = "刷新", Margin = new(0, 0, 10, 0) };
        foreach (var button in new[] { _back, _forward, reload })
        {
            DockPanel.SetDock(button, Dock.Left);
            toolbar.Children.Add(button);
        }
        _back.Click += (_, _) => { if (_browser.CoreWebView2 is { CanGoBack: true } core) core.GoBack(); };
        _forward.Click += (_, _) => { if (_browser.CoreWebView2 is { CanGoForward: true } core) core.GoForward(); };
        reload.Click += async (_, _) =>
        {
            // Reloads a ready browser. Otherwise it retries setup, but only when the window was
            // built with the browser enabled, so the test construction never starts native setup.
            if (_browser.CoreWebView2 is not null) _browser.Reload();
            else if (initializeBrowser) await InitializeAsync();
        };
        // Every control of a row must share one height or the row laces up on
        // high-DPI screens; the address takes the leftover width unwrapped.
        foreach (var button in new[] { _back, _forward, reload, openBrowserButton })
        {
            button.Height = 36; button.VerticalAlignment = VerticalAlignment.Center;
        }
        // NaN means automatic line height.
        _address.LineHeight = double.NaN;
        _address.VerticalAlignment = VerticalAlignment.Center;
        _address.TextWrapping = TextWrapping.NoWrap;
        _address.TextTrimming = TextTrimming.CharacterEllipsis;
        _address.Text = _entry.AbsoluteUri;
        toolbar.Children.Add(_address);
        grid.Children.Add(toolbar);

        Grid.SetRow(_browser, 1);
        grid.Children.Add(_browser);
        var status = new DockPanel
        {
            Margin = new(16, 10, 16, 12)
        };
        DockPanel.SetDock(_installBrowser, Dock.Right);
        status.Children.Add(_installBrowser);
        status.Children.Add(_status);
        _installBrowser.Click += async (_, _) => await InstallBrowserAsync();
        Grid.SetRow(status, 2);
        grid.Children.Add(status);
        InputDialog.SetBody(Window, grid);
        // Registered names let the controls be found by name on the window.
        foreach (var element in new (string Name, FrameworkElement Element)[]
        {
            ("HaiciOpenBrowser", openBrowserButton), ("HaiciBack", _back), ("HaiciForward", _forward),
            ("HaiciReload", reload), ("HaiciAddress", _address), ("HaiciStatus", _status)
        }) Window.RegisterName(element.Name, element.Element);
        Window.RegisterName("HaiciInstallBrowser", _installBrowser);
        if (initializeBrowser) Window.Loaded += async (_, _) => await InitializeAsync();
        // Disposing the browser here is why every later continuation checks _closed before
        // touching controls.
        Window.Closed += (_, _) => { _closed = true; _cancel.Cancel(); _browser.Dispose(); };
    }

    /// <summary>Reuse the open dictionary for a newly selected word.</summary>
    internal void ShowWord(string word)
    {
        // Works before the browser exists too: InitializeAsync will later navigate to the updated
        // _entry.
        _entry = CurrentUri = HaiciDictionary.WordUri(word);
        _address.Text = _entry.AbsoluteUri;
        Window.Title = "海词词典 · " + word + " · 墨墨搜词";
        if (_browser.CoreWebView2 is not null) _browser.CoreWebView2.Navigate(_entry.AbsoluteUri);
    }

    private async Task InitializeAsync()
    {
        // Closed, already running or already done all return early, so repeated calls are
        // harmless.
        if (_closed || _initializing || _browser.CoreWebView2 is not null) return;
        _initializing = true;
        try
        {
        // No runtime: offer the install button and leave the external browser as the way in;
        // finally still clears _initializing.
        if (_resolveRuntime() is null)
        {
            _installBrowser.Visibility = Visibility.Visible;
            _status.Text = "安装网页组件后可在这里查看，也可直接用默认浏览器打开。";
            return;
        }
        _installBrowser.Visibility = Visibility.Collapsed;
        var environment = await BrowserRuntime.CreateEnvironmentAsync(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MemoLex", "dictionary-browser"));
        // The window may have closed during the await.
        if (_closed) return;
        // In-private so no ad identifier or cache is kept.
        var options = environment.CreateCoreWebView2ControllerOptions();
        // A new random profile name per initialization means two dictionary windows never share a
        // profile.
        options.ProfileName = "Dictionary-" + Guid.NewGuid().ToString("N");
        options.IsInPrivateModeEnabled = true;
        await _browser.EnsureCoreWebView2Async(environment, options);
        if (_closed) return;
        // Throwing here lands in the catch below and shows as a status message.
        var core = _browser.CoreWebView2 ?? throw new InvalidOperationException("网页尚未就绪。");
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // Every permission request is denied and every download is cancelled.
        core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
        core.DownloadStarting += (_, e) => e.Cancel = true;
        // No pop-up window ever opens; an accepted page loads in this view, and any other target
        // is dropped.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (HaiciDictionary.IsPage(e.Uri)) core.Navigate(e.Uri);
        };
        core.NavigationStarting += (_, e) =>
        {
            // The initial document arrives before a URI is available.
            if (e.Uri == "about:blank") return;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp)
            {
                var secure = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
                if (HaiciDictionary.IsPage(secure.AbsoluteUri))
                {
                    e.Cancel = true;
                    core.Navigate(secure.AbsoluteUri);
                    return;
                }
            }
            // Only accepted pages get through, so CurrentUri and the address line never show any
            // other page.
            if (!HaiciDictionary.IsPage(e.Uri)) { e.Cancel = true; return; }
            CurrentUri = new(e.Uri);
            _address.Text = CurrentUri.AbsoluteUri;
            _status.Text = "正在加载海词词典…";
        };
        // The back and forward buttons follow the core's history.
        core.HistoryChanged += (_, _) => { _back.IsEnabled = core.CanGoBack; _forward.IsEnabled = core.CanGoForward; };
        core.NavigationCompleted += (_, e) => { if (!_closed) _status.Text = e.IsSuccess ? "海词词典 · 在线内容" : "页面暂时无法加载，可刷新或用默认浏览器打开。"; };
        // The first navigation starts only after every handler is attached, so even the entry page
        // goes through the filter.
        core.Navigate(_entry.AbsoluteUri);
        }
        catch
        {
            // Any native setup failure degrades to a working external browser.
            if (!_closed) _status.Text = "暂时无法打开海词词典，可用默认浏览器查看。";
        }
        finally { _initializing = false; }
    }
    /// <summary>
    /// The button stays disabled during the install to stop a second one from starting. A cancel
    /// caused by closing ends silently. InvalidOperationException and IOException show their own
    /// message, and any other error gets general text. If the runtime still does not resolve
    /// afterwards, InitializeAsync shows the install button again.
    /// </summary>
    private async Task InstallBrowserAsync()
    {
        _installBrowser.IsEnabled = false;
        _status.Text = "正在安装网页组件，请稍候；完成后会自动打开词典。";
        try
        {
            await BrowserRuntime.InstallAsync(_cancel.Token);
            if (!_closed) await InitializeAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!_closed)
                _status.Text = ex is InvalidOperationException or IOException
                    ? ex.Message : "网页组件安装未完成，可重试或用默认浏览器查看。";
        }
        finally { if (!_closed) _installBrowser.IsEnabled = true; }
    }
}
