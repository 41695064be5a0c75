/*
 * A borderless, topmost popup that shows a dictionary entry for a hovered word without taking
 * focus. It shows the headword and phonetic, a notice when a nearby word was matched, a shortened
 * meaning and the first mnemonic, with speak, bookmark and open-full-entry actions. Present fills
 * the controls through SetContent, measures the window and places it beside the hit rectangle in
 * device pixels. Bookmark state is never held here: it is re-read from the injected status
 * delegate, and _bookmark keeps the last rendered status. The _presentation counter, bumped by
 * SetContent, lets an awaited save detect that the tooltip has moved on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using MemoLex.Core;
using Brush = System.Windows.Media.Brush;

namespace MemoLex.Desktop;

// Non-activating: the document under the pointer keeps keyboard focus while you browse
// (WS_EX_NOACTIVATE + WS_EX_TOOLWINDOW).
internal sealed class HoverLookupWindow : Window
{
    private readonly TextBlock _word, _ipa, _notice, _meaning, _mnemonic;
    private readonly Border _mnemonicCard, _shell;
    private readonly Button _bookmarkButton, _speakButton;
    private readonly TextBlock _bookmarkHint;
    /// <summary>
    /// Queried fresh for each render and each click; the window only reads bookmark state and
    /// changes it solely by calling _save.
    /// </summary>
    private readonly Func<string, HoverBookmark> _bookmarkStatus;
    /// <summary>
    /// Returns a message to show as the hint, or null, in which case the click handler falls back
    /// to a "saved to" title when the word reads back as saved.
    /// </summary>
    private readonly Func<string, HoverBookmark, Task<string?>> _save;
    /// <summary>
    /// Optional; when null the speak button is collapsed and its handler returns at once.
    /// </summary>
    private readonly Func<string, Task>? _speak;
    /// <summary>
    /// The status last rendered by UpdateBookmark; the click handler accepts a save only when a
    /// fresh status still equals this one.
    /// </summary>
    private HoverBookmark _bookmark;
    private int _presentation;            // invalidates an in-flight save when the tooltip re-targets
    /// <summary>
    /// Holds the matched entry's word rather than the hovered text, so speech, bookmarking and
    /// OpenWord all act on the word actually shown.
    /// </summary>
    private string _currentWord = "";

    internal event Action<string>? OpenWord;
    internal event Action? Dismissed;     // close from the tooltip's own ✕ (hover stays off)

    /// <summary>
    /// Builds the whole visual tree in code; root stacks the header, the notice, the scrolling
    /// body, the action footer and finally the bookmark hint.
    /// </summary>
    internal HoverLookupWindow(Func<string, HoverBookmark> bookmarkStatus,
        Func<string, HoverBookmark, Task<string?>> save, Func<string, Task>? speak = null)
    {
        _word = new TextBlock { FontSize = 21, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x0B, 0x22, 0x34)),
            TextWrapping = TextWrapping.Wrap, MaxHeight = 60, VerticalAlignment = VerticalAlignment.Center };
        _ipa = new TextBlock { FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromRgb(0x6D, 0x89, 0x9E)),
            Margin = new Thickness(8, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _notice = new TextBlock { FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromRgb(0x7A, 0x96, 0xAB)),
            Margin = new Thickness(0, 3, 0, 6), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _meaning = new TextBlock { FontSize = 13.5, LineHeight = 21,
            Foreground = new SolidColorBrush(Color.FromRgb(0x16, 0x34, 0x4A)), TextWrapping = TextWrapping.Wrap };
        _mnemonic = new TextBlock { FontSize = 12, LineHeight = 18.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0x21, 0x54, 0x73)), TextWrapping = TextWrapping.Wrap };
        _bookmarkHint = new TextBlock { FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x81, 0x98)),
            Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed };
        _bookmarkButton = new Button { Content = "＋ 收藏", Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(11, 5, 11, 5), FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        _speakButton = new Button { Content = "\uE767", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12, Width = 24, Height = 24, Padding = new Thickness(0), Margin = new Thickness(7, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, ToolTip = "播放单词发音" };
        _currentWord = "";
        _bookmarkStatus = bookmarkStatus;
        _save = save;
        _speak = speak;

        Width = 376;
        MaxHeight = 420;
        // Width is fixed and only the height follows content, so Present can read ActualHeight
        // after layout to decide whether the popup fits below the word.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;

        StackPanel root = new() { Margin = new Thickness(16, 13, 16, 13) };
        DockPanel head = new() { Margin = new Thickness(0, 0, 0, 6) };
        Button close = new() { Content = "\uE8BB", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10, Width = 24, Height = 24, Padding = new Thickness(0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x7A, 0x95, 0xAA)),
            VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(close, Dock.Right);
        // Hides first, so Dismissed subscribers already see the window hidden.
        close.Click += (_, _) => { Hide(); Dismissed?.Invoke(); };
        head.Children.Add(close);
        WrapPanel titleRow = new() { VerticalAlignment = VerticalAlignment.Center };
        titleRow.Children.Add(_word);
        titleRow.Children.Add(_ipa);
        // Styles are applied only if the application defines the resource; otherwise the default
        // button look stays.
        if (Application.Current.TryFindResource("PillButton") is Style pillStyle) _speakButton.Style = pillStyle;
        _speakButton.Visibility = _speak == null ? Visibility.Collapsed : Visibility.Visible;
        // The button is disabled while speech runs so clicks cannot overlap; the finally
        // re-enables it even if _speak throws.
        _speakButton.Click += async (_, _) =>
        {
            if (_speak == null || string.IsNullOrWhiteSpace(_currentWord)) return;
            _speakButton.IsEnabled = false;
            try { await _speak(_currentWord); }
            finally { _speakButton.IsEnabled = true; }
        };
        titleRow.Children.Add(_speakButton);
        head.Children.Add(titleRow);
        root.Children.Add(head);
        root.Children.Add(_notice);

        // Definition first, then the mnemonic card.
        Grid noteRow = new();
        noteRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        noteRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Border badge = new() { Width = 19, Height = 19, CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Color.FromRgb(0xD8, 0xF0, 0xFE)),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 7, 0),
            Child = new TextBlock { Text = "记", FontSize = 10.5, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x0A, 0x7F, 0xB3)),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        noteRow.Children.Add(badge);
        Grid.SetColumn(_mnemonic, 1);
        noteRow.Children.Add(_mnemonic);
        _mnemonicCard = new Border { Child = noteRow, Margin = new Thickness(0, 9, 0, 0),
            Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF9, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD6, 0xEC, 0xFB)),
            BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed };
        StackPanel bodyPanel = new();
        bodyPanel.Children.Add(_meaning);
        bodyPanel.Children.Add(_mnemonicCard);
        // The body scrolls past 205 units, which keeps header and footer visible within the
        // window's 420 MaxHeight.
        root.Children.Add(new ScrollViewer { Content = bodyPanel, MaxHeight = 205,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });

        // A quiet footer: the bookmark and an explicit way to open the full entry, aligned right.
        Border footer = new() { Margin = new Thickness(0, 11, 0, 0), Padding = new Thickness(0, 9, 0, 0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xF1, 0xFA)),
            BorderThickness = new Thickness(0, 1, 0, 0) };
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_bookmarkButton);
        Button full = new() { Content = "查看完整释义 →", Padding = new Thickness(12, 5, 12, 5), FontSize = 11.5 };
        if (Application.Current.TryFindResource("AccentButton") is Style accentButtonStyle) full.Style = accentButtonStyle;
        full.Click += (_, _) => OpenWord?.Invoke(_currentWord);
        actions.Children.Add(full);
        footer.Child = actions;
        root.Children.Add(footer);

        root.Children.Add(_bookmarkHint);
        _bookmarkButton.Click += async (_, _) =>
        {
            // Presentation and word are captured before any await, so the checks after the save
            // compare against the tooltip as it was when clicked.
            int presentation = _presentation;
            string word = _currentWord;
            // A busy window can still render a stale button if the pointer re-targets before the click pump
            // runs. Accept only the exact status this window rendered; anything else is a visual refresh.
            HoverBookmark target = _bookmarkStatus(word);
            if (!target.Available || target.Saved || target.Pending || target != _bookmark)
            {
                UpdateBookmark();
                return;
            }
            // Clears any earlier hint before starting the save.
            SetHint("");
            // The save is started and UpdateBookmark runs before awaiting, so a status that now
            // reports Pending shows at once as a disabled pending button.
            Task<string?> pending = _save(word, target);
            UpdateBookmark();
            string? message = await pending;
            // If SetContent ran meanwhile or the window was hidden, the result belongs to a
            // different presentation and is dropped without touching the UI.
            if (presentation != _presentation || !IsVisible) return;
            UpdateBookmark();
            HoverBookmark current = _bookmarkStatus(word);
            // The hint is shown only if account and book are unchanged; if either moved,
            // UpdateBookmark has already cleared the hint and a stale message would mislead.
            if (current.Account == target.Account && current.Book == target.Book)
                SetHint(message ?? (current.Saved ? $"已收藏到「{current.Title}」" : ""));
        };

        _shell = new() { Child = root, CornerRadius = new CornerRadius(14),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x9D, 0xD5, 0xF7)),
            BorderThickness = new Thickness(1), Margin = new Thickness(10, 8, 10, 14),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 6,
                Opacity = 0.16, Color = Color.FromRgb(0x0E, 0x48, 0x70) } };
        Content = _shell;

        // SourceInitialized fires once the native handle exists and before the window is shown, so
        // the extended styles apply from first display; OR-ing keeps the existing style bits.
        SourceInitialized += (_, _) =>
        {
            const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x80;
            nint handle = new WindowInteropHelper(this).Handle;
            long style = GetWindowLongPtr(handle, GWL_EXSTYLE).ToInt64();
            SetWindowLongPtr(handle, GWL_EXSTYLE, new nint(style | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
        };
    }

    // Multi-row hints are tooltips rather than layout growth in the fixed content card.
    private void SetHint(string text)
    {
        _bookmarkHint.Text = text;
        _bookmarkHint.ToolTip = string.IsNullOrEmpty(text) ? null : text;
        _bookmarkHint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint handle, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint handle, int index, nint value);
    /// <summary>
    /// Reports the window rectangle in screen pixels, which is why ScreenBounds needs no DPI
    /// conversion.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")] private static extern bool GetWindowRect(nint handle, out Rect rectangle);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint handle, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")] private static extern uint GetDpiForWindow(nint handle);
    /// <summary>
    /// Four sequential ints, matching the layout of the Win32 RECT that GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Reuses the window for every hover; it may be called while already visible, in which case it
    /// only refreshes and repositions.
    /// </summary>
    internal void Present(HoverWord hit, DictionaryEntry entry, IReadOnlyList<StoredMnemonic> notes)
    {
        // Everything is prepared before the window becomes visible.
        SetContent(hit, entry, notes);
        // Keeps the opacity chosen by ApplyAppearance, hides the window at zero opacity during the
        // move, then restores that value.
        double targetOpacity = Opacity;
        Opacity = 0;
        if (!IsVisible)
        {
            // Place it offscreen so its bounds are measurable, then in the same dispatcher operation
            // show it, resolve exact native bounds and move it.
            Left = -32000;
            Top = -32000;
            Show();
        }
        // Forces measure and arrange so ActualWidth and ActualHeight reflect the content just set.
        UpdateLayout();

        nint handle = new WindowInteropHelper(this).Handle;
        // Converts DPI to a scale factor; for example 144 DPI gives 1.5.
        double dpi = GetDpiForWindow(handle) / 96.0;
        const int gap = 7;
        // hit.Bounds is used as screen pixels: its top-left picks the monitor, and that monitor's
        // work area bounds the placement.
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)hit.Bounds.X, (int)hit.Bounds.Y)).WorkingArea;
        // Converts the size from device-independent units to pixels, rounding up; at scale 1.5 the
        // 376 width becomes 564.
        int width = (int)Math.Ceiling(ActualWidth * dpi), height = (int)Math.Ceiling(ActualHeight * dpi);
        // Keeps the popup inside the work area horizontally; with a 0–1920 area, width 564 and a
        // hit at 1700, x clamps to 1356. The inner Max pins it to the left edge when the popup is
        // wider than the screen.
        int x = Math.Clamp((int)hit.Bounds.X, screen.Left, Math.Max(screen.Left, screen.Right - width));
        // Default placement is 7 pixels below the word; if that overflows the bottom, it flips
        // above the word, but never above the work area's top.
        int y = (int)(hit.Bounds.Y + hit.Bounds.Height + gap);
        if (y + height > screen.Bottom) y = Math.Max(screen.Top, (int)hit.Bounds.Y - height - gap);
        // Topmost, move only (SWP_NOSIZE | SWP_NOACTIVATE).
        SetWindowPos(handle, new nint(-1), x, y, 0, 0, 0x0001 | 0x0010);
        Opacity = targetOpacity;
        UiMotion.Reveal(_shell, 5);
    }

    /// <summary>
    /// Increments _presentation first, so any save still awaiting from the previous word will
    /// discard its result.
    /// </summary>
    internal void SetContent(HoverWord hit, DictionaryEntry entry, IReadOnlyList<StoredMnemonic> notes)
    {
        _presentation++;
        SetHint("");
        _currentWord = entry.word;
        _word.Text = entry.word;
        // Strips any surrounding slashes, then adds exactly one pair, so "/tɛst/" and "tɛst" both
        // render as "/tɛst/"; blank phonetics collapse the label.
        _ipa.Text = string.IsNullOrWhiteSpace(entry.phonetic) ? "" : "/" + entry.phonetic.Trim('/') + "/";
        _ipa.Visibility = string.IsNullOrEmpty(_ipa.Text) ? Visibility.Collapsed : Visibility.Visible;
        // Case is ignored, so hovering "Apple" for entry "apple" counts as exact and shows no
        // notice.
        bool exact = entry.word.Equals(hit.Word, StringComparison.OrdinalIgnoreCase);
        _notice.Text = exact ? "" : $"未找到 “{hit.Word}”，已匹配相近词：{entry.word}";
        _notice.Visibility = exact ? Visibility.Collapsed : Visibility.Visible;
        // Runs after _currentWord is updated, so the button reflects the new word's status.
        UpdateBookmark();
        string meaning = entry.DisplayMeaning;
        // Meanings over 600 characters are cut to 600 plus an ellipsis; for example 750 characters
        // become 600 plus "…".
        _meaning.Text = meaning.Length <= 600 ? meaning : meaning[..600] + "…";
        // Only the first mnemonic is shown, capped at 220 characters; an empty list leaves the
        // card collapsed.
        string note = notes.FirstOrDefault()?.Text ?? "";
        if (note.Length > 220) note = note[..220] + "…";
        _mnemonic.Text = note;
        _mnemonicCard.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Public so owners can refresh the button when bookmark state changes elsewhere, such as when
    /// a pending save completes.
    /// </summary>
    internal void UpdateBookmark()
    {
        HoverBookmark status = _bookmarkStatus(_currentWord);
        // A change of account or book clears the hint, so a "saved to" message never stays next to
        // a different target.
        if (status.Account != _bookmark.Account || status.Book != _bookmark.Book) SetHint("");
        _bookmark = status;
        _bookmarkButton.Content = status.Pending ? "收藏中…" : status.Saved ? "✓ 已收藏" : "＋ 收藏";
        // The button is clickable only while the target is available and the word is neither
        // pending nor saved.
        _bookmarkButton.IsEnabled = status.Available && !status.Pending && !status.Saved;
        if (status.Saved)
        {
            _bookmarkButton.Background = new SolidColorBrush(Color.FromRgb(0xE5, 0xFA, 0xF2));
            _bookmarkButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0xDC, 0xB9));
            _bookmarkButton.Foreground = new SolidColorBrush(Color.FromRgb(0x0E, 0x7C, 0x55));
        }
        else
        {
            _bookmarkButton.Background = Brushes.White;
            _bookmarkButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xE5, 0xF7));
            _bookmarkButton.Foreground = new SolidColorBrush(Color.FromRgb(0x0A, 0x7F, 0xB3));
        }
        // When unavailable, the tooltip shows Title unchanged.
        _bookmarkButton.ToolTip = status.Available ? $"加入「{status.Title}」" : status.Title;
        // The tooltip must show on a disabled button, because saved, pending and unavailable
        // states all disable it.
        ToolTipService.SetShowOnDisabled(_bookmarkButton, true);
    }

    internal void ApplyAppearance(Preferences preferences)
    {
        // Present keeps this opacity across repositioning.
        Opacity = preferences.HoverTranslucent ? 0.90 : 1.0;
        // Unrecognized sizes fall back to 1.0; with "large", the headword becomes 21 × 1.16 =
        // 24.36. The phonetic and the notice keep fixed sizes.
        double scale = preferences.HoverFontSize switch
        {
            "small" => 0.88,
            "large" => 1.16,
            _ => 1.0
        };
        _word.FontSize = 21 * scale;
        _meaning.FontSize = 13.5 * scale;
        _meaning.LineHeight = 21 * scale;
        _mnemonic.FontSize = 12 * scale;
    }

    /// <summary>
    /// The screen-pixel rectangle of the visible window, or a default box when it is hidden or
    /// GetWindowRect fails.
    /// </summary>
    internal ScreenBox ScreenBounds => IsVisible && GetWindowRect(
        new WindowInteropHelper(this).Handle, out Rect rectangle)
        ? new ScreenBox(rectangle.Left, rectangle.Top,
            rectangle.Right - rectangle.Left, rectangle.Bottom - rectangle.Top)
        : default;
}
