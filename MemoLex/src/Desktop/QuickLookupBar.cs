/*
 * Shows a borderless, always-on-top lookup window that answers each keystroke from the local
 * dictionary, showing headword, phonetic, meaning, a stored mnemonic and clickable suggestions.
 * The window does not look words up online or save bookmarks itself; speaking, bookmarking,
 * opening the main window and the account key all come in as delegates. Every text change goes
 * through UpdateLiveResult, which decides the shown entry and sets _currentWord; the buttons and
 * Enter act on it. While visible, a global low-level mouse hook hides the bar on any click outside
 * the card, and Deactivated hides it on focus loss. _suppressDeactivate pauses both while an async
 * action is awaited.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MemoLex.Core;
using MemoLex.Services;

namespace MemoLex.Desktop;

/// <summary>全局热键唤出的「轻量 Spotlight 词条」：输入即得释义，Enter 才行动作，绝不展示壁纸。</summary>
internal sealed class QuickLookupBar : Window
{
    private readonly LocalDictionary _dictionary;
    private readonly MnemonicStore _mnemonics;
    private readonly Func<string, EnglishAccent, Task> _speak;
    private readonly Func<string, Task<string>> _bookmark;
    private readonly Action<string> _openMain;
    private readonly Func<string> _accountKey;
    private readonly Border _shell;
    private readonly TextBox _input;
    private readonly TextBlock _placeholder;
    private readonly StackPanel _resultPanel;
    private readonly Border _resultContainer;
    private readonly TextBlock _wordText;
    private readonly TextBlock _phoneticText;
    private readonly TextBlock _meaningText;
    private readonly Border _mnemonicBox;
    private readonly TextBlock _mnemonicText;
    private readonly WrapPanel _suggestionsPanel;
    private readonly TextBlock _statusText;
    private readonly Button _speakBtn;
    private readonly Button _bookmarkBtn;
    private readonly Button _openBtn;
    /// <summary>
    /// Held in a field so the delegate passed to SetWindowsHookEx stays reachable for as long as
    /// native code may call it; a delegate created inline could be garbage-collected while the hook
    /// is still installed.
    /// </summary>
    private readonly LowLevelMouseProc _mouseProc;
    /// <summary>
    /// Hook handle; zero means no hook is installed. Install and uninstall both test it, so
    /// repeated calls are harmless.
    /// </summary>
    private nint _mouseHook;
    /// <summary>
    /// Set while a speak or bookmark call is awaited, so neither focus loss nor an outside click
    /// hides the bar in the middle of the action.
    /// </summary>
    private bool _suppressDeactivate;
    /// <summary>
    /// Word that Enter and the buttons act on; empty only when the trimmed input is empty.
    /// </summary>
    private string _currentWord = "";

    /// <summary>
    /// Win32 id for a low-level mouse hook, followed by the button-down messages the hook reacts
    /// to; button-up and move messages are ignored.
    /// </summary>
    private const int WhMouseLl = 14;
    private const int WmLButtonDown = 0x0201;
    private const int WmRButtonDown = 0x0204;
    private const int WmMButtonDown = 0x0207;
    private const int WmXButtonDown = 0x020B;

    internal QuickLookupBar(LocalDictionary dictionary, MnemonicStore mnemonics, Func<string, EnglishAccent, Task> speak, Func<string, Task<string>> bookmark, Action<string> openMain, Func<string> accountKey)
    {
        _dictionary = dictionary;
        _mnemonics = mnemonics;
        _speak = speak;
        _bookmark = bookmark;
        _openMain = openMain;
        _accountKey = accountKey;

        Title = "快速查词 · 墨墨搜词";
        Width = 636;
        // Height follows content, so the window grows when the result area appears and shrinks
        // back when it collapses.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows AllowsTransparency with WindowStyle.None; together with the transparent
        // background, only the rounded shell and its shadow are drawn.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;

        // ===== Spotlight 壳层：轻薄无壁纸 + 来自主题的柔和阴影 =====
        var panel = new StackPanel();
        var inputRow = new Grid { Margin = new Thickness(20, 15, 16, 15) };
        inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var searchGlyph = new TextBlock
        {
            Text = "\uE721",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 13, 0)
        };
        // Resource references rather than fixed brushes, so colours follow theme changes while the
        // window is alive.
        searchGlyph.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
        inputRow.Children.Add(searchGlyph);

        var inputStack = new Grid { VerticalAlignment = VerticalAlignment.Center };
        _placeholder = new TextBlock
        {
            Text = "输入英文查词，或输入中文反查…",
            FontSize = 17.5,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Margin = new Thickness(2, 0, 0, 0)
        };
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        // 输入框去掉默认描边，完全融入壳层；ScrollViewer 不抢键盘输入焦点
        var textTemplate = new ControlTemplate(typeof(TextBox));
        // A TextBox template must contain an element named PART_ContentHost to host the editable
        // text; without it no text is shown.
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" };
        scroll.SetValue(ScrollViewer.FocusableProperty, false);
        scroll.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        textTemplate.VisualTree = scroll;
        _input = new TextBox
        {
            Template = textTemplate,
            FontSize = 18.5,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 8, 4),
            MinHeight = 34,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _input.SetResourceReference(TextBox.ForegroundProperty, "InkStrongBrush");
        _input.SetResourceReference(TextBoxBase.CaretBrushProperty, "AccentDeepBrush");
        inputStack.Children.Add(_placeholder);
        inputStack.Children.Add(_input);
        Grid.SetColumn(inputStack, 1);
        inputRow.Children.Add(inputStack);

        var escHint = new Border
        {
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 3.5, 8, 3.5),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Child = new TextBlock
            {
                Text = "Esc",
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold
            }
        };
        escHint.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
        escHint.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        ((TextBlock)escHint.Child).SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetColumn(escHint, 2);
        inputRow.Children.Add(escHint);
        panel.Children.Add(inputRow);

        // ===== 释义区 =====
        _resultPanel = new StackPanel();

        var headerDock = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };

        // 操作按钮（右侧）先 Dock，再左侧填充词条，避免 WrapPanel 测量约束互相卡死
        var actionBar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actionBar, Dock.Right);

        var speakContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        speakContent.Children.Add(new TextBlock { Text = "\uE767", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        speakContent.Children.Add(new TextBlock { Text = "朗读", FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        _speakBtn = new Button { Content = speakContent, Padding = new Thickness(11, 5, 11, 5), Margin = new Thickness(0, 0, 7, 0), ToolTip = "播放美音" };
        // If the application defines no PillButton style, the button keeps the default style; the
        // same fallback applies to the accent and suggestion buttons.
        if (Application.Current.TryFindResource("PillButton") is Style pill)
        {
            _speakBtn.Style = pill;
        }

        _bookmarkBtn = new Button { Content = "＋ 收藏", FontSize = 12, Padding = new Thickness(11, 5, 11, 5), Margin = new Thickness(0, 0, 7, 0) };

        _openBtn = new Button { Content = "展开主窗口 →", FontSize = 12, Padding = new Thickness(13, 5, 13, 5) };
        if (Application.Current.TryFindResource("AccentButton") is Style accent)
        {
            _openBtn.Style = accent;
        }

        actionBar.Children.Add(_speakBtn);
        actionBar.Children.Add(_bookmarkBtn);
        actionBar.Children.Add(_openBtn);
        headerDock.Children.Add(actionBar);

        var headerRow = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        _wordText = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Bottom };
        _wordText.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        _phoneticText = new TextBlock { FontSize = 14, FontFamily = new FontFamily("Segoe UI"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 3) };
        _phoneticText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        headerRow.Children.Add(_wordText);
        headerRow.Children.Add(_phoneticText);
        headerDock.Children.Add(headerRow);
        _resultPanel.Children.Add(headerDock);

        _meaningText = new TextBlock { FontSize = 15, LineHeight = 25, TextWrapping = TextWrapping.Wrap };
        _meaningText.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
        _resultPanel.Children.Add(_meaningText);

        var memoryGrid = new Grid();
        memoryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        memoryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var memoryLabel = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 8, 0),
            Child = new TextBlock { Text = "记", FontSize = 10.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        memoryLabel.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
        ((TextBlock)memoryLabel.Child).SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
        memoryGrid.Children.Add(memoryLabel);
        _mnemonicText = new TextBlock { FontSize = 12.5, LineHeight = 20, TextWrapping = TextWrapping.Wrap };
        _mnemonicText.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
        Grid.SetColumn(_mnemonicText, 1);
        memoryGrid.Children.Add(_mnemonicText);
        // Collapsed until UpdateLiveResult finds a mnemonic for the shown word.
        _mnemonicBox = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 12, 0, 0),
            BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed,
            Child = memoryGrid
        };
        _mnemonicBox.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
        _mnemonicBox.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        _resultPanel.Children.Add(_mnemonicBox);

        _suggestionsPanel = new WrapPanel { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        _resultPanel.Children.Add(_suggestionsPanel);

        _statusText = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        _statusText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _resultPanel.Children.Add(_statusText);

        var footer = new Border { Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(0, 9, 0, 0), BorderThickness = new Thickness(0, 1, 0, 0) };
        footer.SetResourceReference(Border.BorderBrushProperty, "RuleBrush");
        footer.Child = new TextBlock { Text = "↩ 回车在主窗口查看完整释义 · 点击候选词切换 · Esc 关闭", FontSize = 11 };
        ((TextBlock)footer.Child).SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        _resultPanel.Children.Add(footer);

        _resultContainer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(22, 16, 22, 14),
            Visibility = Visibility.Collapsed,
            Child = _resultPanel
        };
        _resultContainer.SetResourceReference(Border.BorderBrushProperty, "RuleBrush");
        panel.Children.Add(_resultContainer);

        // The outer margin leaves room for the drop shadow inside the transparent window; clicks
        // in that margin count as outside the card for the mouse hook.
        _shell = new Border
        {
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1.2),
            Margin = new Thickness(18, 12, 18, 22),
            Effect = new DropShadowEffect { BlurRadius = 32, ShadowDepth = 10, Opacity = 0.24, Color = Color.FromRgb(8, 28, 46) },
            Child = panel
        };
        _shell.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        _shell.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        Content = _shell;

        _mouseProc = MouseHookCallback;

        // Every edit, including one made by a suggestion pill, recomputes the result immediately.
        _input.TextChanged += (_, _) =>
        {
            _placeholder.Visibility = string.IsNullOrEmpty(_input.Text) ? Visibility.Visible : Visibility.Collapsed;
            UpdateLiveResult();
        };
        _input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HideBar();
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Falls back to the raw trimmed text only if _currentWord is empty;
                // whitespace-only input opens nothing.
                var confirmed = _currentWord.Length > 0 ? _currentWord : _input.Text.Trim();
                if (confirmed.Length > 0)
                {
                    OpenInMain(confirmed);
                }
            }
        };
        _speakBtn.Click += async (_, _) =>
        {
            if (_currentWord.Length == 0)
            {
                return;
            }

            // Raised before the await and cleared in finally, so the bar stays open during
            // playback even if the speak call throws.
            _suppressDeactivate = true;
            try
            {
                await _speak(_currentWord, EnglishAccent.American);
            }
            finally
            {
                _suppressDeactivate = false;
            }
        };
        _bookmarkBtn.Click += async (_, _) =>
        {
            if (_currentWord.Length == 0)
            {
                return;
            }

            // Disabled while the request runs so repeated clicks do not start parallel bookmark
            // calls for the same word.
            _bookmarkBtn.IsEnabled = false;
            _statusText.Visibility = Visibility.Visible;
            _statusText.Text = "正在加入云词本…";
            _suppressDeactivate = true;
            try
            {
                var result = await _bookmark(_currentWord);
                // A non-null string from the delegate is shown as it is; null falls back to the
                // default success text naming the word.
                _statusText.Text = result ?? $"已收藏「{_currentWord}」";
            }
            finally
            {
                _suppressDeactivate = false;
                _bookmarkBtn.IsEnabled = true;
            }
        };
        _openBtn.Click += (_, _) =>
        {
            var word = _currentWord.Length > 0 ? _currentWord : _input.Text.Trim();
            if (word.Length > 0)
            {
                OpenInMain(word);
            }
        };
        // Losing activation hides the bar, except while an action is awaited or when the window is
        // already hidden.
        Deactivated += (_, _) =>
        {
            if (!_suppressDeactivate && IsVisible)
            {
                HideBar();
            }
        };
        // The hook is global, so it is removed when the window closes as well as on every hide.
        Closed += (_, _) => UninstallMouseHook();
    }

    /// <summary>
    /// Shows the bar centred in the work area, focuses and selects the previous query, installs the
    /// mouse hook and refreshes the result for the text left from the last use.
    /// </summary>
    internal void Popup()
    {
        var area = SystemParameters.WorkArea;
        // Horizontal centre: with a 1920-wide work area, Left = (1920 - 636) / 2 = 642.
        Left = area.Left + (area.Width - Width) / 2;
        // Top offset is 16% of the work-area height, capped at 135: a 1040-high area gives 166.4,
        // so 135 is used; a 700-high area gives 112.
        Top = area.Top + Math.Min(135, area.Height * 0.16);
        _statusText.Visibility = Visibility.Collapsed;
        _statusText.Text = "";
        _placeholder.Visibility = string.IsNullOrEmpty(_input.Text) ? Visibility.Visible : Visibility.Collapsed;
        Show();
        // The handle exists only after Show has created the native window, so it is read after
        // Show.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd != nint.Zero)
        {
            new ForegroundWindow(null).Activate(hwnd, Topmost);
        }

        Activate();
        // Focus is requested through both the keyboard and the element so typing goes straight
        // into the box; SelectAll lets new input replace the old query.
        Keyboard.Focus(_input);
        _input.Focus();
        _input.SelectAll();
        InstallMouseHook();
        UpdateLiveResult();
    }

    /// <summary>
    /// Removes the hook before hiding, so the hook exists only while the bar is shown.
    /// </summary>
    internal void HideBar()
    {
        UninstallMouseHook();
        if (IsVisible)
        {
            Hide();
        }
    }

    private void InstallMouseHook()
    {
        if (_mouseHook != nint.Zero)
        {
            return;
        }

        // Thread id 0 with no module handle installs a hook for mouse input across the desktop. A
        // zero result leaves _mouseHook at zero, so the next Popup tries again.
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, nint.Zero, 0);
    }

    private void UninstallMouseHook()
    {
        if (_mouseHook == nint.Zero)
        {
            return;
        }

        UnhookWindowsHookEx(_mouseHook);
        _mouseHook = nint.Zero;
    }

    /// <summary>
    /// Low-level hook callback, run by the system for each mouse event while the hook is installed.
    /// It only reads the event, never swallows it, and always passes it on with CallNextHookEx.
    /// </summary>
    private nint MouseHookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && IsVisible && !_suppressDeactivate)
        {
            var message = wParam.ToInt32();
            if (message is WmLButtonDown or WmRButtonDown or WmMButtonDown or WmXButtonDown)
            {
                // lParam points to the system's hook data; only the screen point of the click is
                // read.
                var pt = Marshal.PtrToStructure<MsllHookStruct>(lParam).Pt;

                if (!IsPointInsideCard(pt.X, pt.Y))
                {
                    // Hiding is posted to the dispatcher instead of done here, so the callback
                    // returns quickly. The flag and visibility are checked again because they may
                    // change before the posted work runs.
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (!_suppressDeactivate && IsVisible)
                        {
                            HideBar();
                        }
                    });
                }
            }
        }

        return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    /// <summary>屏幕点位是否落在可见卡片内；卡片尚未布局时退回整个窗口外框。</summary>
    private bool IsPointInsideCard(int screenX, int screenY)
    {
        try
        {
            // A zero size means the shell has not been laid out yet, so its screen position cannot
            // be used.
            if (_shell.ActualWidth > 0 && _shell.ActualHeight > 0)
            {
                var shellTopLeft = _shell.PointToScreen(new Point(0, 0));
                var shellBottomRight = _shell.PointToScreen(new Point(_shell.ActualWidth, _shell.ActualHeight));
                return screenX >= shellTopLeft.X && screenX <= shellBottomRight.X &&
                       screenY >= shellTopLeft.Y && screenY <= shellBottomRight.Y;
            }
        }
        catch (InvalidOperationException)
        {
        }

        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd != nint.Zero && GetWindowRect(hwnd, out var rect))
        {
            return screenX >= rect.Left && screenX <= rect.Right && screenY >= rect.Top && screenY <= rect.Bottom;
        }

        // When no rectangle can be found, the click counts as inside, so the bar stays open rather
        // than hiding on uncertain data.
        return true;
    }

    private void OpenInMain(string word)
    {
        // Hides first, so the bar is out of the way before the main window takes the word.
        HideBar();
        _openMain(word);
    }

    /// <summary>
    /// Rebuilds the result area from the trimmed input: clears status and pills, then shows either
    /// a dictionary entry with its mnemonic and other suggestions, or the raw query with spelling
    /// corrections or a hint. It also sets _currentWord.
    /// </summary>
    private void UpdateLiveResult()
    {
        var query = _input.Text.Trim();
        _statusText.Visibility = Visibility.Collapsed;
        _suggestionsPanel.Children.Clear();
        _suggestionsPanel.Visibility = Visibility.Collapsed;

        if (query.Length == 0)
        {
            _currentWord = "";
            _resultContainer.Visibility = Visibility.Collapsed;
            return;
        }

        _resultContainer.Visibility = Visibility.Visible;
        // The predicate lets ResolveLookupWord test candidates against the local dictionary.
        var lookup = ExampleText.ResolveLookupWord(query, candidate => _dictionary.Lookup(candidate) != null);
        var entry = _dictionary.Lookup(lookup);
        var suggestions = _dictionary.Suggest(query, 6);
        // Falls back to the top suggestion only for queries of two or more characters. For a
        // single letter like "a" with no exact entry, the else branch shows the query instead of
        // guessing.
        if (entry is null && suggestions.Count > 0 && query.Length >= 2)
        {
            entry = _dictionary.Lookup(suggestions[0]);
        }

        // An entry with a blank display meaning is handled like a miss.
        if (entry != null && !string.IsNullOrWhiteSpace(entry.DisplayMeaning))
        {
            _currentWord = entry.word;
            _wordText.Text = entry.word;
            // Slashes already in the stored phonetic are trimmed before one pair is added, so
            // "/ok/" and "ok" both show as "/ok/".
            _phoneticText.Text = string.IsNullOrWhiteSpace(entry.phonetic) ? "" : $"/{entry.phonetic.Trim('/')}/";
            _meaningText.Text = entry.DisplayMeaning;
            _speakBtn.Visibility = _bookmarkBtn.Visibility = Visibility.Visible;

            // Only the first mnemonic stored for this word and the current account key is shown.
            var mnemo = _mnemonics.Get(entry.word, _accountKey()).FirstOrDefault()?.Text;
            if (!string.IsNullOrWhiteSpace(mnemo))
            {
                // Long mnemonics are cut to 150 characters plus an ellipsis: a 200-character text
                // shows its first 150 characters and "…".
                _mnemonicText.Text = mnemo.Length <= 150 ? mnemo : mnemo[..150] + "…";
                _mnemonicBox.Visibility = Visibility.Visible;
            }
            else
            {
                _mnemonicBox.Visibility = Visibility.Collapsed;
            }

            // Up to six suggestions are fetched. The shown word is removed case-insensitively and
            // at most five remain, so the headword never appears again as a pill.
            if (suggestions.Count > 1)
            {
                AddSuggestionPills(suggestions.Where(s => !s.Equals(entry.word, StringComparison.OrdinalIgnoreCase)).Take(5));
            }
        }
        else
        {
            // With no usable entry the raw query becomes the current word, so Enter and the open
            // button still pass it on. Speak and bookmark are hidden because they need a
            // dictionary word.
            _currentWord = query;
            _wordText.Text = query;
            _phoneticText.Text = "";
            _mnemonicBox.Visibility = Visibility.Collapsed;
            _speakBtn.Visibility = _bookmarkBtn.Visibility = Visibility.Collapsed;

            var corrections = _dictionary.SuggestSpellingCorrections(query, 6);
            if (corrections.Count > 0)
            {
                _meaningText.Text = "离线词库未找到精确匹配，你是不是要查：";
                AddSuggestionPills(corrections);
            }
            else
            {
                _meaningText.Text = "按 Enter 在主窗口中联网查词或进行中文反查。";
            }
        }
    }

    /// <summary>
    /// Adds one button per word to the suggestion panel, which UpdateLiveResult has already
    /// cleared, and shows the panel only if at least one button was added.
    /// </summary>
    private void AddSuggestionPills(IEnumerable<string> words)
    {
        var pillStyle = Application.Current.TryFindResource("PillButton") as Style;
        int count = 0;
        foreach (var word in words)
        {
            var pill = new Button { Content = word, FontSize = 12, Padding = new Thickness(11, 4, 11, 4), Margin = new Thickness(0, 0, 7, 5) };
            if (pillStyle != null)
            {
                pill.Style = pillStyle;
            }

            // Setting the text raises TextChanged, which runs UpdateLiveResult for the chosen word
            // and rebuilds this panel. Each foreach iteration has its own word variable, so every
            // button keeps its own word.
            pill.Click += (_, _) =>
            {
                _input.Text = word;
                // Caret moves to the end so further typing extends the chosen word.
                _input.CaretIndex = word.Length;
            };
            _suggestionsPanel.Children.Add(pill);
            count++;
        }

        _suggestionsPanel.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    #region Native

    private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Sequential layout matching the system's low-level mouse hook data; only Pt is read, but the
    /// later fields keep the struct the same size as the native one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MsllHookStruct
    {
        public NativePoint Pt;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Filled by GetWindowRect with the window's outer edges in screen coordinates, used by
    /// IsPointInsideCard.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// SetLastError is set so a failed hook call's error code can be read through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out NativeRect lpRect);

    #endregion
}
