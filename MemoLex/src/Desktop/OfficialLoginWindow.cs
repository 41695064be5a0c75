/*
 * Runs a dialog that hosts a WebView2 browser where the user signs in on the official web login
 * page, then turns the issued token into a saved account. When the window loads, InitializeAsync
 * runs. If no browser runtime is found, it shows an install button. Otherwise it creates a private
 * browser session, wires its event handlers and calls Navigate. Two handlers watch for the token
 * document: NavigationCompleted reads the rendered HTML and WebResourceResponseReceived reads the
 * raw response body. Either one hands a parsed authorization to CompleteAsync, which validates it,
 * saves it through the TokenStore and closes the dialog with a true result. Shared flags stop
 * duplicate completions and any UI updates after the window closes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MemoLex.Services;

namespace MemoLex.Desktop;

/// <summary>
/// Owns the dialog and every control in it; callers call ShowDialog and then read Result.
/// </summary>
internal sealed class OfficialLoginWindow
{
    private readonly Window _window;
    private readonly WebView2 _browser = new();
    private readonly TextBlock _status = InputDialog.Text("正在打开墨墨官方登录页…", true);
    private readonly TextBlock _address = InputDialog.Text("https://accounts.maimemo.com");
    private readonly Button _installBrowser = new() { Content = "安装网页组件", Visibility = Visibility.Collapsed, Margin = new Thickness(10, 0, 0, 0) };
    private readonly TokenStore _store;
    private readonly SavedAccount? _target;
    /// <summary>
    /// Cancelled when the window closes, which aborts pending body reads, validation and runtime
    /// installation.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    private readonly string _profileDirectory;
    /// <summary>
    /// Optional validator that replaces the default API check in CompleteAsync.
    /// </summary>
    private readonly Func<OfficialAuthorization, CancellationToken, Task>? _validate;
    /// <summary>
    /// Returns null when no usable browser runtime is available, which sends InitializeAsync to the
    /// install path.
    /// </summary>
    private readonly Func<BrowserRuntimeChoice?> _resolveRuntime;
    /// <summary>
    /// Set when CompleteAsync starts and cleared only when it fails, so a parsed token is not
    /// processed twice.
    /// </summary>
    private bool _completing;
    private bool _closed;
    /// <summary>
    /// Kept after a failed validation so the retry button can reuse a token that has not expired,
    /// instead of asking the user to sign in again.
    /// </summary>
    private OfficialAuthorization? _pendingAuthorization;
    private readonly Button _retry = new() { Content = "重新打开", Margin = new Thickness(10, 0, 0, 0) };
    /// <summary>
    /// Sign-in name stored with the account. It starts from the target account and is replaced by
    /// whatever the login page posts back.
    /// </summary>
    private string _identity = "";

    /// <summary>
    /// Set only after a successful save; stays null if the dialog is cancelled or login fails.
    /// </summary>
    internal SavedAccount? Result { get; private set; }
    internal Window Window => _window;

    internal OfficialLoginWindow(
        Window owner,
        TokenStore store,
        SavedAccount? target = null,
        string? profileDirectory = null,
        Func<OfficialAuthorization, CancellationToken, Task>? validate = null,
        Func<BrowserRuntimeChoice?>? runtimeResolver = null)
    {
        _store = store;
        _target = target;
        _validate = validate;
        _identity = target?.Identity ?? "";
        _resolveRuntime = runtimeResolver ?? BrowserRuntime.Resolve;
        // Persistent browser data folder used when the caller gives none; each session still gets
        // its own profile name below.
        _profileDirectory = profileDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MemoLex",
            "official-login");
        _window = InputDialog.Shell(owner, "登录墨墨官方账号", out var body);
        // Fits the window to the screen's work area, for example min(760, 1366 − 50) = 760 wide on
        // a 1366-pixel work area.
        _window.Width = Math.Min(760, SystemParameters.WorkArea.Width - 50);
        _window.Height = Math.Min(840, SystemParameters.WorkArea.Height - 45);
        _window.MinWidth = 500; _window.MinHeight = 550;
        _window.SizeToContent = SizeToContent.Manual; _window.ResizeMode = ResizeMode.CanResizeWithGrip;
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _address.Margin = new Thickness(18, 10, 18, 10);
        root.Children.Add(_address);
        Grid.SetRow(_browser, 1);
        root.Children.Add(_browser);
        var footer = new DockPanel { Margin = new Thickness(18, 10, 18, 14) };
        var cancel = new Button { Content = "取消", IsCancel = true, Margin = new Thickness(10, 0, 0, 0), Height = 36, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(cancel, Dock.Right);
        footer.Children.Add(cancel);
        foreach (var button in new[] { _retry, _installBrowser }) button.Height = 36; 
        foreach (var button in new[] { _retry, _installBrowser }) button.VerticalAlignment = VerticalAlignment.Center;
        // Retry either revalidates the pending token or reopens the login page.
        _retry.Click += async (_, _) =>
        {
            var authorization = _pendingAuthorization;
            // A token that expires 10 minutes from now is revalidated without a new login; a
            // missing, expired or expiry-less token reopens the page.
            if (authorization?.ExpiresAt is { } expiresAt && expiresAt > DateTimeOffset.UtcNow)
                await CompleteAsync(authorization);
            else Navigate();
        };
        DockPanel.SetDock(_retry, Dock.Right);
        footer.Children.Add(_retry);
        _installBrowser.Click += async (_, _) => await InstallBrowserAsync();
        DockPanel.SetDock(_installBrowser, Dock.Right);
        footer.Children.Add(_installBrowser);
        _status.TextWrapping = TextWrapping.Wrap; _status.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(_status);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        InputDialog.SetBody(_window, root);
        // Registers the browser, install button and status text by name so they can be looked up
        // from the window.
        _window.RegisterName("OfficialLoginBrowser", _browser);
        _window.RegisterName("LoginInstallBrowser", _installBrowser);
        _window.RegisterName("OfficialLoginStatus", _status);
        // Initialization starts on Loaded, once the browser control is part of a shown window.
        _window.Loaded += async (_, _) => await InitializeAsync();
        // Marks the window closed so pending async continuations stop touching the UI, cancels
        // outstanding work and disposes the browser.
        _window.Closed += (_, _) => { _closed = true; _cancel.Cancel(); _browser.Dispose(); };
    }

    internal bool? ShowDialog() => _window.ShowDialog();
    /// <summary>
    /// Clears any pending token and loads the token page; if the browser core is not ready yet, it
    /// starts initialization instead without awaiting it.
    /// </summary>
    private void Navigate()
    {
        _pendingAuthorization = null;
        _retry.Content = "重新打开";
        if (_browser.CoreWebView2 is null)
        {
            _ = InitializeAsync();
            return;
        }
        _status.Text = "请在墨墨官方页面使用密码或验证码登录，完成后会自动返回软件。";
        _browser.CoreWebView2.Navigate("https://open.maimemo.com/open/api/v1/tokens/openapi");
    }

    private async Task InitializeAsync()
    {
        try
        {
            // A second call after setup only navigates, so event handlers are never attached
            // twice.
            if (_browser.CoreWebView2 is not null) { Navigate(); return; }
            if (_resolveRuntime() is null)
            {
                _installBrowser.Visibility = Visibility.Visible;
                _status.Text = "首次登录需要安装网页组件。请联网安装，完成后会自动继续。";
                return;
            }
            _installBrowser.Visibility = Visibility.Collapsed;
            var environment = await BrowserRuntime.CreateEnvironmentAsync(_profileDirectory);
            // The window may have closed while the environment was being created.
            if (_closed) return;
            var options = environment.CreateCoreWebView2ControllerOptions();
            // A random profile name with InPrivate mode gives every window a fresh session with no
            // cookies or saved data from earlier logins.
            options.ProfileName = "MemoLex-" + Guid.NewGuid().ToString("N");
            options.IsInPrivateModeEnabled = true;
            await _browser.EnsureCoreWebView2Async(environment, options);
            if (_closed) return;
            var core = _browser.CoreWebView2 ?? throw new InvalidOperationException("登录组件未就绪。");
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Site permission requests are always denied and every download is cancelled.
            core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
            core.DownloadStarting += (_, e) => e.Cancel = true;
            // Pop-ups never open new windows; an allowed target loads in this view and any other
            // target is dropped silently.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (OfficialLoginProtocol.AllowedNavigation(e.Uri)) core.Navigate(e.Uri);
            };
            core.NavigationStarting += (_, e) =>
            {
                // Blank pages pass without any check or address update.
                if (e.Uri == "about:blank")
                    return;
                if (!OfficialLoginProtocol.AllowedNavigation(e.Uri))
                {
                    e.Cancel = true;
                    _status.Text = "此链接不属于墨墨官方登录页面。";
                    return;
                }
                // The address bar shows only the host of the page being loaded.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) _address.Text = "墨墨官方登录 · https://" + uri.Host;
            };
            core.WebMessageReceived += (_, e) =>
            {
                // Messages are accepted only from identity pages, and malformed JSON is ignored.
                if (!OfficialLoginProtocol.IsIdentitySource(e.Source)) return;
                try
                {
                    using var document = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = document.RootElement;
                    if (root.TryGetProperty("kind", out var kind) && kind.GetString() == "memolex-identity" &&
                        root.TryGetProperty("identity", out var value) && value.ValueKind == JsonValueKind.String)
                    {
                        var identity = value.GetString()!.Trim();
                        // Empty names, and names longer than 200 characters after trimming, leave
                        // the previous identity unchanged.
                        if (identity.Length is > 0 and <= 200) _identity = identity;
                    }
                }
                catch (JsonException) { }
            };
            // Serialized as a JSON string literal so the name can be embedded in the script safely
            // quoted. It is computed once here from the identity known at setup.
            var identityJson = JsonSerializer.Serialize(_identity);
            // Runs on every document but acts only at the accounts origin. On a form submit,
            // caught in the capture phase, it posts the identity field's value back to the app.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{\n  if(location.origin!=='https://accounts.maimemo.com')return;\n  document.addEventListener('submit',e=>{\n    const input=e.target.querySelector('input[name=\"identity\"]');\n    if(input)window.chrome.webview.postMessage({kind:'memolex-identity',identity:input.value});\n  },true);\n})();");
            core.NavigationCompleted += async (_, e) =>
            {
                if (_closed) return;
                if (!e.IsSuccess) { _status.Text = "暂时无法打开墨墨登录页，请检查网络后点击「重新打开」。"; return; }
                try
                {
                    // Prefills the identity field and raises an input event so the page's own
                    // scripts see the value.
                    if (OfficialLoginProtocol.IsIdentitySource(core.Source) && _identity.Length > 0)
                        await core.ExecuteScriptAsync("document.querySelectorAll('input[name=identity]').forEach(x=>{x.value=" + identityJson + ";x.dispatchEvent(new Event('input',{bubbles:true}));});");
                    if (OfficialLoginProtocol.IsTokenDocument(core.Source))
                    {
                        _status.Text = "正在完成登录，请稍候…";
                        // ExecuteScriptAsync returns its result JSON-encoded, so it is
                        // deserialized to get the raw HTML string.
                        var html = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync("document.documentElement.outerHTML")) ?? "";
                        var authorization = OfficialLoginProtocol.Parse(core.Source, html, DateTimeOffset.UtcNow);
                        if (authorization is not null) { await CompleteAsync(authorization); return; }
                        // If parsing found no token and no completion is in progress, for example
                        // from the response handler, an error is shown.
                        if (!_completing) _status.Text = "暂时无法完成登录，请点击「重新打开」后重试。";
                    }
                }
                catch (Exception) { if (!_closed) _status.Text = "暂时无法完成登录，请点击「重新打开」后重试。"; }
            };
            core.WebResourceResponseReceived += async (_, e) =>
            {
                // Second capture path: parses the raw body of a successful token-document
                // response.
                if (_closed || !OfficialLoginProtocol.IsTokenDocument(e.Request.Uri) || e.Response.StatusCode != 200) return;
                try
                {
                    // Only JSON, plain-text or HTML bodies are read; a missing header gives an
                    // empty string and stops here.
                    var contentType = e.Response.Headers.Contains("Content-Type") ? e.Response.Headers.GetHeader("Content-Type") : "";
                    if (!contentType.Contains("json", StringComparison.OrdinalIgnoreCase) &&
                        !contentType.Contains("text/plain", StringComparison.OrdinalIgnoreCase) &&
                        !contentType.Contains("text/html", StringComparison.OrdinalIgnoreCase)) return;
                    await using var content = await e.Response.GetContentAsync();
                    if (content is null) return;
                    using var memory = new MemoryStream();
                    var buffer = new byte[4096];
                    while (true)
                    {
                        var read = await content.ReadAsync(buffer, _cancel.Token);
                        if (read == 0) break;
                        // Limits the body to 65,536 bytes. After sixteen full 4096-byte reads the
                        // buffer is full, so any further data abandons parsing.
                        if (memory.Length + read > 65_536) return;
                        memory.Write(buffer, 0, read);
                    }
                    var authorization = OfficialLoginProtocol.Parse(e.Request.Uri, System.Text.Encoding.UTF8.GetString(memory.ToArray()), DateTimeOffset.UtcNow);
                    if (authorization is not null) await CompleteAsync(authorization);
                }
                catch (Exception) { if (!_closed) _status.Text = "未能获取登录信息，请点击「重新打开」后重试。"; }
            };
            Navigate();
        }
        catch (Exception)
        {
            if (!_closed) _status.Text = "登录页面未能启动，请点击「重新打开」后重试。";
        }
    }

    /// <summary>
    /// Disables the button while installing and reruns initialization when the install finishes; a
    /// cancel caused by closing the window is ignored.
    /// </summary>
    private async Task InstallBrowserAsync()
    {
        _installBrowser.IsEnabled = false;
        _status.Text = "正在安装网页组件，请稍候；完成后会自动继续登录。";
        try { await BrowserRuntime.InstallAsync(_cancel.Token); if (!_closed) await InitializeAsync(); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!_closed) _status.Text = exception is InvalidOperationException or IOException ? exception.Message : "网页组件安装未完成，请检查网络后重试。"; }
        finally { if (!_closed) _installBrowser.IsEnabled = true; }
    }

    /// <summary>
    /// Validates and saves a token. It is reached from either capture path or from the retry
    /// button.
    /// </summary>
    private async Task CompleteAsync(OfficialAuthorization authorization)
    {
        // Guards against the two capture paths delivering the same token, and against any work
        // after the window has closed.
        if (_closed || _completing) return;
        _completing = true;
        _pendingAuthorization = authorization;
        _retry.IsEnabled = false;
        _status.Text = "正在确认登录状态…";
        try
        {
            if (_validate is not null) await _validate(authorization, _cancel.Token);
            else
            {
                // Default check: with a token-only in-memory store, looking up a word must return
                // a result, otherwise the token is treated as not yet confirmed.
                using var api = new MaiMemoClient(TokenStore.InMemory(authorization.Token));
                if (await api.ResolveWordAsync("hello", _cancel.Token) is null)
                    throw new MaiMemoException("暂未能确认官方授权。");
            }
            // If the window closed during validation, nothing is saved.
            _cancel.Token.ThrowIfCancellationRequested();
            // Passing the target's id replaces that account instead of adding a new one.
            Result = _store.SaveAccountToken(authorization.Token, _identity, expiresAt: authorization.ExpiresAt, replacingId: _target?.Id);
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            _window.DialogResult = true;
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (!_closed)
            {
                _completing = false;
                // An Unauthorized response means the token itself was rejected, so it is dropped
                // and retry reopens the login page; other failures keep it for reuse.
                if (exception is MaiMemoException { StatusCode: HttpStatusCode.Unauthorized })
                    _pendingAuthorization = null;
                _retry.Content = _pendingAuthorization is null ? "重新打开" : "重试登录";
                // Messages from the listed exception types are shown as they are; any other
                // failure gets a generic network hint.
                _status.Text = exception is ArgumentException or InvalidOperationException or MaiMemoException ? exception.Message : "暂时无法验证登录，请检查网络后重试，无需重复输入账号密码。";
            }
        }
        finally { if (!_closed) _retry.IsEnabled = true; }
    }

}
