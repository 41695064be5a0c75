/*
 * Replaces the window with a screen-sized snapshot popup during live resizing, runs screenshot
 * translation, manages global hotkeys and shortcut commands, and drives the stubborn-word card.
 * While the user drags a border, ResizeHook sees WM_SIZING and StartResizeSurface opens a
 * click-through, non-activating popup over the current monitor. That popup paints a VisualBrush of
 * RootFrame, and once it has rendered the real window is cloaked through DWM. WM_EXITSIZEMOVE
 * uncloaks the window and disposes the popup. Any risky condition calls FallBackToNativeResize,
 * which ends the popup and sets _useNativeResize so the rest of that drag resizes normally. The
 * stubborn-word members share _stubbornRotation and raise StubbornChanged after each change so
 * other views can follow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using Path = System.IO.Path;

namespace MemoLex;

public partial class MainWindow
{

    private void RelationsExpansion_Changed(object sender, RoutedEventArgs e)
    {
        // Runs on every expand or collapse of a relation section so the current view is recorded
        // with its new state.
        RememberCurrentView();
    }

    private void RelationDetails_IsVisibleChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // Animates only when the details become visible, and never while navigation is in
        // progress.
        if (_navigating || e.NewValue is not true)
            return;
        if (sender is Border details && details.IsLoaded)
            UiMotion.Reveal(details, 3);
    }

    /// <summary>
    /// Window message hook that decides, message by message, whether the current drag uses the
    /// snapshot popup or ordinary native resizing.
    /// </summary>
    private nint ResizeHook(
        nint hwnd,
        int message,
        nint wParam,
        nint lParam,
        ref bool handled)
    {
        if (message == 0x0232) // WM_EXITSIZEMOVE
        {
            EndResizeSurface();
            // Native fallback lasts only until the drag ends, so the next drag tries the popup
            // again.
            _useNativeResize = false;
        }
        else if (message is 0x007E or 0x02E0 || // WM_DISPLAYCHANGE, WM_DPICHANGED
                 message is 0x0018 or 0x001C && wParam == nint.Zero) // WM_SHOWWINDOW, WM_ACTIVATEAPP
        {
            if (_resizeSurface is not null)
                FallBackToNativeResize();
        }
        else if (message == 0x0214 && // WM_SIZING
                 !_useNativeResize &&
                 IsVisible &&
                 WindowState == WindowState.Normal)
        {
            // lParam points to the rectangle the system proposes for the window; the hook reads it
            // here but does not change it.
            var proposed = Marshal.PtrToStructure<NativeRect>(lParam);
            // The monitor is looked up only when no popup exists yet, so the whole drag is checked
            // against the monitor where it began.
            if (_resizeSurface is null)
            {
                var monitorInfo = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (!GetMonitorInfo(
                        MonitorFromWindow(hwnd, 2u), // MONITOR_DEFAULTTONEAREST
                        ref monitorInfo))
                {
                    // If the monitor lookup fails, no popup is started, and the next WM_SIZING
                    // tries again.
                    return nint.Zero;
                }
                _resizeMonitor = monitorInfo.Monitor;
            }
            // The popup only covers one monitor, so a proposed rectangle that goes past any of its
            // edges cannot be shown and the drag falls back to native resizing.
            bool crossesMonitor = proposed.Left < _resizeMonitor.Left ||
                                  proposed.Top < _resizeMonitor.Top ||
                                  proposed.Right > _resizeMonitor.Right ||
                                  proposed.Bottom > _resizeMonitor.Bottom;
            if (crossesMonitor)
                FallBackToNativeResize();
            else if (_resizeSurface is null)
                StartResizeSurface(hwnd);
        }
        return nint.Zero;
    }

    private void StartResizeSurface(nint hwnd)
    {
        // The popup is as large as the monitor, so the snapshot can be moved inside it as the
        // window grows without resizing the popup itself.
        var parameters = new HwndSourceParameters("MemoLex live resize")
        {
            WindowStyle = unchecked((int)0x80000000), // WS_POPUP
            ExtendedWindowStyle = 0x08000000 | 0x00000080 | 0x00000020 | // NOACTIVATE | TOOLWINDOW | TRANSPARENT
                (Topmost ? 0x00000008 : 0), // WS_EX_TOPMOST
            UsesPerPixelOpacity = true,
            PositionX = _resizeMonitor.Left,
            PositionY = _resizeMonitor.Top,
            Width = _resizeMonitor.Right - _resizeMonitor.Left,
            Height = _resizeMonitor.Bottom - _resizeMonitor.Top,
        };
        try
        {
            _resizeSurface = new HwndSource(parameters);
            // The snapshot is placed using the popup's own device transform, so it lines up with
            // the real window only when both have the same DPI.
            uint proposedDpi = GetDpiForWindow(_resizeSurface.Handle);
            uint currentDpi = GetDpiForWindow(hwnd);
            if (proposedDpi != currentDpi)
            {
                FallBackToNativeResize();
                return;
            }

            // With absolute viewbox units and no stretch, the brush shows RootFrame at 1:1 from
            // its top-left corner; DrawResizeSurface sets the viewbox to the frame's current size.
            var snapshot = new VisualBrush(RootFrame)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
            };
            double cornerRadius = RootFrame.CornerRadius.TopLeft;
            _resizeFace = new Rectangle
            {
                Fill = snapshot,
                RadiusX = cornerRadius,
                RadiusY = cornerRadius,
            };
            var canvas = new Canvas { IsHitTestVisible = false };
            canvas.Children.Add(_resizeFace);
            // The real window is cloaked only after this first render, so there is no frame in
            // which neither window is visible.
            _resizeSurface.ContentRendered += ResizeSurfaceReady;
            _resizeSurface.RootVisual = canvas;
            // Each layout pass of the real frame during the drag moves and resizes the snapshot to
            // match.
            RootFrame.SizeChanged += DrawResizeSurface;
            DrawResizeSurface();

            // The flags are NOSIZE, NOMOVE, NOACTIVATE and SHOWWINDOW. The popup is shown in place
            // above other windows: as HWND_TOPMOST when the main window is topmost, otherwise as
            // HWND_TOP.
            if (!SetWindowPos(
                    _resizeSurface.Handle,
                    Topmost ? new nint(-1) : nint.Zero,
                    0,
                    0,
                    0,
                    0,
                    0x0001 | 0x0002 | 0x0010 | 0x0040))
            {
                FallBackToNativeResize();
            }
        }
        catch (Exception ex) when (ex is Win32Exception or COMException)
        {
            FallBackToNativeResize();
        }
    }

    private void DrawResizeSurface(object sender, SizeChangedEventArgs args)
    {
        DrawResizeSurface();
    }

    /// <summary>
    /// Returns without drawing when the popup is gone or has no brush, so late SizeChanged calls
    /// after EndResizeSurface do nothing.
    /// </summary>
    private void DrawResizeSurface()
    {
        if (_resizeSurface?.CompositionTarget is not { } target ||
            _resizeFace?.Fill is not VisualBrush snapshot)
            return;
        // Converts the frame's screen position in physical pixels to popup-relative DIPs. For
        // example, a frame at (1300, 200) on a monitor starting at (1280, 0) at 150% scaling gives
        // device (20, 200), then (13.3, 133.3).
        Point physical = RootFrame.PointToScreen(new Point(0, 0));
        Point surface = target.TransformFromDevice.Transform(new Point(
            physical.X - _resizeMonitor.Left,
            physical.Y - _resizeMonitor.Top));
        Size size = RootFrame.RenderSize;
        snapshot.Viewbox = new Rect(size);
        Canvas.SetLeft(_resizeFace, surface.X);
        Canvas.SetTop(_resizeFace, surface.Y);
        _resizeFace.Width = size.Width;
        _resizeFace.Height = size.Height;
    }

    private void ResizeSurfaceReady(object sender, EventArgs args)
    {
        if (_resizeSurface is null || _source is null) return;
        // Unsubscribes at once so the cloak is applied a single time per popup.
        _resizeSurface.ContentRendered -= ResizeSurfaceReady;
        int cloak = 1;
        if (DwmSetWindowAttribute(
                _source.Handle,
                DwmwaCloak,
                ref cloak,
                sizeof(int)) != 0)
        {
            FallBackToNativeResize();
        }
    }

    private void FallBackToNativeResize()
    {
        _useNativeResize = true;
        EndResizeSurface();
    }

    /// <summary>
    /// Uncloaks the real window before disposing the popup, so the window reappears before the
    /// snapshot goes away.
    /// </summary>
    private void EndResizeSurface()
    {
        if (_resizeSurface is null) return;
        // The uncloak is skipped if the window's source has already been disposed, because there
        // is no handle left to restore.
        if (_source is { IsDisposed: false })
        {
            int cloak = 0;
            DwmSetWindowAttribute(_source.Handle, DwmwaCloak, ref cloak, sizeof(int));
        }
        RootFrame.SizeChanged -= DrawResizeSurface;
        _resizeSurface.ContentRendered -= ResizeSurfaceReady;
        _resizeSurface.Dispose();
        _resizeSurface = null;
        _resizeFace = null;
    }

    /// <summary>
    /// When set, this delegate provides the text instead of the screen selection and OCR, and the
    /// window is not hidden.
    /// </summary>
    internal Func<Task<string?>>? CaptureTranslationText { get; set; }

    private async void ScreenshotButton_Click(object sender, RoutedEventArgs e) =>
        await StartScreenshotTranslationAsync();

    internal async Task StartScreenshotTranslationAsync()
    {
        // Refuses to start while a capture is already running, while settings are being edited,
        // before the window is ready, or while any owned dialog is visible.
        if (_screenTranslating || _editingSettings || !_ready ||
            OwnedWindows.Cast<Window>().Any(window => window.IsVisible))
            return;
        _screenTranslating = true;
        bool wasActive = IsVisible && IsActive;
        // Hover lookup is paused for the whole capture and then restored from the saved
        // preference, not from the hover object's previous state.
        bool originalHover = _preferences.HoverLookupEnabled;
        if (_hover is not null)
            _hover.Enabled = false;
        try
        {
            string? captured;
            if (CaptureTranslationText is { } syntheticCapture)
            {
                captured = await syntheticCapture();
            }
            else
            {
                if (wasActive)
                {
                    Hide();
                    // The short delay gives the hidden window time to disappear before the
                    // selection overlay captures the screen.
                    await Task.Delay(100);
                }

                using System.Drawing.Bitmap? image = ScreenTranslationCapture.Select();
                if (image is null)
                {
                    // A cancelled selection restores the window only if this method hid it.
                    if (wasActive) RestoreWindow();
                    return;
                }
                RestoreWindow();
                StatusText.Text = "正在识别截图中的英文…";
                using var png = new MemoryStream();
                image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                byte[] imageBytes = png.ToArray();
                // Recognition runs on a worker thread from the PNG bytes, so the UI stays
                // responsive while it runs.
                captured = await Task.Run(() =>
                    ScreenTextReader.ReadEnglish(imageBytes));
            }
            // A null result stops without a message, while whitespace-only text asks the user to
            // select the area again.
            if (captured is null) return;
            if (_desktopIntegration) RestoreWindow();
            if (string.IsNullOrWhiteSpace(captured))
            {
                StatusText.Text = "没有识别到清晰英文，请重新框选文字区域。";
                return;
            }
            // Text that normalizes to a single word opens that word's entry; anything longer is
            // sent to English-to-Chinese paragraph translation.
            string? singleWord = HoverWords.Normalize(captured);
            if (singleWord is not null)
                await LoadWordAsync(singleWord, recordHistory: true);
            else
                await TranslateClipboardAsync(captured, "en|zh-CN", "截图翻译");
        }
        catch (Exception ex)
        {
            if (_desktopIntegration) RestoreWindow();
            // Argument and invalid-operation errors show their own message, and every other error
            // shows a generic retry hint.
            StatusText.Text = ex is ArgumentException or InvalidOperationException
                ? ex.Message
                : "截图翻译未完成，请重新框选。";
        }
        finally
        {
            _screenTranslating = false;
            if (_hover is not null) _hover.Enabled = originalHover;
        }
    }

    /// <summary>
    /// Maps WPF modifier flags to RegisterHotKey bits and always adds MOD_NOREPEAT so a held key
    /// fires once; for example, Ctrl+Shift gives 0x4000 | 0x0002 | 0x0004 = 0x4006.
    /// </summary>
    private static uint NativeModifiers(ModifierKeys modifiers) =>
        0x4000u | (uint)( // MOD_NOREPEAT
            ((modifiers & ModifierKeys.Alt) != 0 ? 0x0001 : 0) |
            ((modifiers & ModifierKeys.Control) != 0 ? 0x0002 : 0) |
            ((modifiers & ModifierKeys.Shift) != 0 ? 0x0004 : 0) |
            ((modifiers & ModifierKeys.Windows) != 0 ? 0x0008 : 0));

    private void ReleaseGlobalShortcut()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Only ids recorded as registered successfully are unregistered, and the list is then
        // emptied.
        foreach (int id in _registeredHotkeys)
            UnregisterHotKey(handle, id);
        _registeredHotkeys.Clear();
    }

    /// <summary>
    /// Drops every global hotkey and registers the configured ones again; commands with no gesture
    /// stay unregistered.
    /// </summary>
    private void RefreshGlobalShortcut()
    {
        if (_source is null || !_desktopIntegration) return;
        ReleaseGlobalShortcut();
        foreach (var (id, command) in GlobalShortcuts)
        {
            var gesture = ShortcutGestures.Get(_preferences, command);
            if (gesture is null) continue;
            bool registered = RegisterHotKey(
                new WindowInteropHelper(this).Handle,
                id,
                NativeModifiers(gesture.Modifiers),
                (uint)KeyInterop.VirtualKeyFromKey(gesture.Key));
            if (registered)
                _registeredHotkeys.Add(id);
            else
                StatusText.Text = ShortcutDefinitions.All.First(item => item.Id == command)
                    .Label + "已被占用，请在「设置 → 快捷键」中更换。";
        }
    }

    /// <summary>
    /// Trial-registers each proposed global gesture and returns a message for the first taken one,
    /// or null. `values` must contain a key for every global command, or the indexer throws.
    /// </summary>
    private string? ValidateGlobalShortcut(Dictionary<string, string> values)
    {
        if (_source is null || !_desktopIntegration) return null;
        var handle = new WindowInteropHelper(this).Handle;
        var tested = new List<int>();
        try
        {
            foreach (var (id, command) in GlobalShortcuts)
            {
                var gesture = ShortcutGestures.Parse(values[command]);
                if (gesture is null) continue;
                bool registered = RegisterHotKey(
                    handle,
                    id,
                    NativeModifiers(gesture.Modifiers),
                    (uint)KeyInterop.VirtualKeyFromKey(gesture.Key));
                if (!registered)
                    return ShortcutDefinitions.All.First(item => item.Id == command)
                        .Label + "已被占用，请换一个组合键。";
                tested.Add(id);
            }
            return null;
        }
        finally
        {
            // The finally block unregisters every trial registration, including when the method
            // returns early because a combination is taken.
            foreach (int id in tested)
                UnregisterHotKey(handle, id);
        }
    }

    private string ShortcutLabel(string id)
    {
        var gesture = ShortcutGestures.Get(_preferences, id);
        return gesture is null ? "未设置" : ShortcutGestures.Text(gesture);
    }

    private void UpdateShortcutHints()
    {
        SearchShortcutHint.Text = ShortcutLabel("search");
        HistoryButton.ToolTip = $"搜词历史（{ShortcutLabel("history")}）";
        TranslationModeButton.ToolTip = $"段落翻译（{ShortcutLabel("translation")}）";
        ScreenshotButton.ToolTip = $"框选英文截图并翻译（{ShortcutLabel("screenshot")}）";
        TranslateButton.ToolTip = $"开始翻译（{ShortcutLabel("translate")}）";
        AddButton.ToolTip = $"加入 / 移除当前云词本（{ShortcutLabel("toggleWord")}）";
        UpdateNavigationButtons();
    }

    /// <summary>
    /// Dispatches a shortcut command. Unknown commands, and "toggleWord" outside the word or
    /// examples views, do nothing.
    /// </summary>
    private async Task ExecuteShortcutAsync(string command)
    {
        switch (command)
        {
            case "back": await MoveNavigationAsync(-1); break;
            case "forward": await MoveNavigationAsync(1); break;
            case "search": OpenQuickLookupBar(); break;
            case "history":
                HistoryButton_Click(this, new RoutedEventArgs()); break;
            case "toggleWord" when _viewTarget is ViewTarget.Word or ViewTarget.Examples:
                await AddCurrentWordAsync(); break;
            case "translation":
                TranslationModeButton_Click(this, new RoutedEventArgs()); break;
            case "screenshot":
                await StartScreenshotTranslationAsync(); break;
            case "translate" when _viewTarget == ViewTarget.Translation:
                TranslateButton_Click(this, new RoutedEventArgs()); break;
            // Outside the translation view, "translate" switches to translation mode instead of
            // translating.
            case "translate":
                TranslationModeButton_Click(this, new RoutedEventArgs()); break;
        }
    }

    private event Action? StubbornChanged;

    /// <summary>
    /// Bumps the version counter, cancels and disposes any pending fetch, clears every cached field
    /// and the rotation, then refreshes the card, notifies listeners and closes the list dialog.
    /// </summary>
    private void ResetStubbornWords()
    {
        _stubbornVersion++;
        _stubbornCts?.Cancel();
        _stubbornCts?.Dispose();
        _stubbornCts = null;
        _stubbornTask = null;
        _stubbornWords = null;
        _stubbornFetched = null;
        _stubbornRetryAt = null;
        _stubbornError = null;
        _stubbornLoading = false;
        _stubbornLoaded = _stubbornTotal = 0;
        _stubbornRotation.Reset([], StubbornMode, false, false);
        UpdateStubbornCard();
        StubbornChanged?.Invoke();
        _stubbornDialog?.Close();
    }

    private void RestoreStubbornWords()
    {
        // The cached list is loaded only when cloud use is allowed and there is an active or
        // expired account; otherwise the current list is kept and only reordered.
        if (_allowCloud)
        {
            var account = _tokens.ActiveAccount ?? _tokens.ExpiredAccount;
            if (account is not null)
                _stubbornWords = StubbornWordCache.Load(
                    _tokens.ProfileDirectory,
                    account.Id);
        }
        ApplyStubbornOrder();
    }
    private string StubbornMeaning(string word) =>
        _dictionary.Lookup(word)?.DisplayMeaning ?? "";

    /// <summary>
    /// Any stored value other than the two named ones, including an empty one, means review order.
    /// </summary>
    private StubbornSortMode StubbornMode => _preferences.StubbornSort switch
    {
        "alphabetical" => StubbornSortMode.Alphabetical,
        "random" => StubbornSortMode.Random,
        _ => StubbornSortMode.Review,
    };

    /// <summary>
    /// Rebuilds the rotation from the current words in the configured order; preserveCurrent is
    /// passed on to the rotation.
    /// </summary>
    private void ApplyStubbornOrder(bool preserveCurrent = false)
    {
        _stubbornRotation.Reset(
            _stubbornWords?.Words ?? [],
            StubbornMode,
            _preferences.StubbornAlphabetDescending,
            preserveCurrent);
        UpdateStubbornCard();
        StubbornChanged?.Invoke();
    }

    private void UpdateStubbornCard()
    {
        // Returns early when the named elements are not yet available.
        if (StubbornWordText is null) return;
        // Card text priority: the current word first, then "登录" when signed out, then a loading,
        // empty or retry label.
        bool signedIn = _allowCloud && _tokens.HasToken;
        var current = _stubbornRotation.Current;
        if (current is not null)
            StubbornWordText.Text = current.Spelling;
        else if (!signedIn)
            StubbornWordText.Text = "登录";
        else
            StubbornWordText.Text = _stubbornLoading
                ? "刷新中…"
                : _stubbornError is null ? "暂无" : "重试";
        // Signed in, the count comes from the server's Total; signed out, it is the number of
        // locally cached words.
        int? totalCount = signedIn ? _stubbornWords?.Total : _stubbornWords?.Words.Count;
        StubbornCountText.Text = signedIn && _stubbornLoading && _stubbornRotation.Current is not null
            ? "刷新中…"
            : totalCount is { } total ? $"全部 {total}" : "全部";
        AllStubbornButton.Visibility = Visibility.Visible;
        AllStubbornButton.ToolTip = totalCount is { } countForTooltip
            ? $"查看全部 {countForTooltip} 个顽固单词"
            : "查看全部顽固单词";
        // Advancing needs at least two words and a signed-in account.
        ShuffleStubbornButton.IsEnabled =
            signedIn && _stubbornRotation.Words.Count > 1;
        ShuffleStubbornButton.ToolTip = StubbornMode == StubbornSortMode.Random
            ? "下一个顽固单词（本轮不重复）"
            : "下一个顽固单词";
        StubbornNextGlyph.Text = StubbornMode == StubbornSortMode.Random
            ? "\uE8B1"
            : "\uE72A"; // Segoe MDL2 Shuffle / Forward.
        // A pending error takes priority in the tooltip over the word or sign-in hint.
        StubbornPreviewButton.ToolTip = _stubbornError ??
            (_stubbornRotation.Current is { } word
                ? $"查看 {word.Spelling} 的释义"
                : !signedIn ? "登录后查看顽固单词" : "查看顽固单词列表");
        AutomationProperties.SetName(
            StubbornPreviewButton,
            $"顽固单词：{StubbornWordText.Text}，点击查词");
    }

    private async void StubbornWordButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicking the card looks up the current word in the dictionary; with no word it opens the
        // preview instead.
        if (_stubbornRotation.Current is { } word)
            await SearchAsync(word.Spelling, preferDictionary: true);
        else
            StubbornPreviewButton_Click(sender, e);
    }

    private void ShuffleStubbornButton_Click(object sender, RoutedEventArgs e)
    {
        // Moves the rotation on, refreshes the card, notifies listeners and then plays the slide
        // and pop animations.
        _stubbornRotation.Advance();
        UpdateStubbornCard();
        StubbornChanged?.Invoke();
        UiMotion.SlideFade(StubbornWordText, 12, 0, 210);
        UiMotion.Pop(ShuffleStubbornButton, 1.08, 180);
    }
}
