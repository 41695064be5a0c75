using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Threading;
using MemoLex.Core;
using Bitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace MemoLex.Desktop;

/// <summary>
/// Mouse hover lookup (鼠标取词): follows the pointer across the screen and, once it rests on an
/// English word for the configured delay (with the configured modifier keys held), reads that
/// word, through UI Automation where the program under the pointer exposes its text and from the
/// screen's pixels otherwise, looks it up and shows HoverLookupWindow beside it. The card goes
/// away when the pointer leaves the word and the card, or when what is drawn under the word
/// changes. Positions are physical screen pixels throughout.
/// </summary>
internal sealed class HoverLookupController : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(60);
    private static readonly TimeSpan SurfaceInterval = TimeSpan.FromMilliseconds(400);
    // The screen area around the pointer handed to image recognition.
    private const int CaptureWidth = 360, CaptureHeight = 120;
    // The surface under a shown word is compared on a grid this many samples wide and high.
    private const int SampleGrid = 10;
    private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12;

    private readonly Preferences _preferences;
    private readonly Func<string, CancellationToken, Task<(DictionaryEntry? Entry, IReadOnlyList<StoredMnemonic> Mnemonics)>> _lookup;
    private readonly Func<bool> _canShow;
    private readonly Func<string, Task> _openWord;
    private readonly Func<string, HoverBookmark> _bookmarkStatus;
    private readonly Func<string, HoverBookmark, Task<string?>> _save;
    private readonly Func<string, Task> _autoAdd;
    private readonly Func<string, Task> _speak;
    private readonly HoverMotionGate _gate = new();
    private readonly ScreenWordReader _reader = new();
    private readonly DispatcherTimer _timer;
    private HoverLookupWindow? _window;
    private CancellationTokenSource? _pending;
    /// <summary>The word the card is showing, or null while it is hidden.</summary>
    private HoverWord? _shown;
    private DateTimeOffset _surfaceCheckedAt;
    private bool _enabled;
    private bool _disposed;

    /// <summary>
    /// lookup resolves a hovered word to an entry (null: nothing to show) and its mnemonics;
    /// canShow is false while the app is busy with something that hover must not interrupt;
    /// openWord opens a word in the main window; bookmarkStatus, save and speak serve the card's
    /// buttons; autoAdd is called for every exactly matched word the card shows. Nothing runs
    /// until Enabled is set.
    /// </summary>
    internal HoverLookupController(Window owner, Preferences preferences,
        Func<string, CancellationToken, Task<(DictionaryEntry? Entry, IReadOnlyList<StoredMnemonic> Mnemonics)>> lookup,
        Func<bool> canShow, Func<string, Task> openWord, Func<string, HoverBookmark> bookmarkStatus,
        Func<string, HoverBookmark, Task<string?>> save, Func<string, Task> autoAdd, Func<string, Task> speak)
    {
        _preferences = preferences;
        _lookup = lookup;
        _canShow = canShow;
        _openWord = openWord;
        _bookmarkStatus = bookmarkStatus;
        _save = save;
        _autoAdd = autoAdd;
        _speak = speak;
        _timer = new DispatcherTimer(DispatcherPriority.Background, owner.Dispatcher) { Interval = PollInterval };
        _timer.Tick += (_, _) => Poll();
    }

    /// <summary>Turning it off stops following the pointer and hides the card.</summary>
    internal bool Enabled
    {
        get => _enabled;
        set
        {
            if (_disposed) return;
            _enabled = value;
            if (value)
            {
                if (_timer.IsEnabled) return;
                // The first point after a start only anchors, so a lookup waits for a real move.
                _gate.Reset();
                _timer.Start();
            }
            else
            {
                _timer.Stop();
                CancelPending();
                HideCard();
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        Enabled = false;
        _disposed = true;
        _window?.Close();
        _window = null;
        _reader.Dispose();
    }

    private void Poll()
    {
        if (!GetCursorPos(out var cursor)) return;
        var point = new ScreenPoint(cursor.X, cursor.Y);
        var now = DateTimeOffset.UtcNow;
        if (!_canShow())
        {
            CancelPending();
            HideCard();
            _gate.Reset();
            return;
        }

        if (_shown is { } shown && _window is { IsVisible: true } card)
        {
            var cardBounds = card.ScreenBounds;
            // The card stays while the pointer is on the word, on the card or on the way between
            // them, unless what is drawn under the word has changed (scrolled, closed, retyped).
            if (!Union(shown.Bounds, cardBounds).Contains(point)) HideCard();
            else if (shown.Surface is { } surface && now - _surfaceCheckedAt >= SurfaceInterval)
            {
                _surfaceCheckedAt = now;
                if (!HoverSurfaces.Same(surface, Sample(surface.Bounds))) HideCard();
            }
            if (_shown is not null && cardBounds.Contains(point))
            {
                // On the card nothing is looked up, and leaving it takes a real move to start again.
                _gate.Suppress(point);
                return;
            }
        }

        // The app's own windows (the main window, the quick lookup bar) are never read.
        if (OwnWindowAt(cursor))
        {
            CancelPending();
            _gate.Suppress(point);
            return;
        }
        if (_gate.Observe(point, now)) CancelPending();
        // The word the card shows is not read again while the pointer is on it.
        if (_shown is { } current && current.Bounds.Contains(point)) return;
        if (!ModifiersHeld() || !_gate.TryBegin(now, _preferences.HoverDelayMs)) return;
        _ = LookupAsync(point);
    }

    private async Task LookupAsync(ScreenPoint point)
    {
        CancelPending();
        var cancellation = new CancellationTokenSource();
        _pending = cancellation;
        var token = cancellation.Token;
        try
        {
            // Reading goes off the UI thread: UI Automation calls into other programs, and
            // recognition takes a while.
            var hit = await Task.Run(() => ReadWord(point, token), token);
            if (hit is null || token.IsCancellationRequested) return;
            var (entry, mnemonics) = await _lookup(hit.Word, token);
            if (entry is null || token.IsCancellationRequested || !_enabled || !_canShow()) return;
            var window = _window ??= CreateWindow();
            window.ApplyAppearance(_preferences);
            window.Present(hit, entry, mnemonics);
            _shown = hit;
            _surfaceCheckedAt = DateTimeOffset.UtcNow;
            // Only an exact match is added; a near match shown instead of the hovered word is not.
            if (entry.word.Equals(hit.Word, StringComparison.OrdinalIgnoreCase)) _ = _autoAdd(entry.word);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            if (_pending == cancellation) _pending = null;
            cancellation.Dispose();
        }
    }

    private HoverLookupWindow CreateWindow()
    {
        var window = new HoverLookupWindow(_bookmarkStatus, _save, _speak);
        window.OpenWord += word =>
        {
            HideCard();
            _gate.Suppress();
            _ = _openWord(word);
        };
        // The card closed itself from its ✕; it stays away until the pointer moves on.
        window.Dismissed += () =>
        {
            _shown = null;
            _gate.Suppress();
        };
        return window;
    }

    // The word under the pointer with the surface drawn beneath it, or null. Text the program
    // exposes comes first; without it the pixels are read. Chinese text is never read as an image.
    private HoverWord? ReadWord(ScreenPoint point, CancellationToken cancellation)
    {
        var hit = ReadText(point, out var chinese);
        if (hit is null && !chinese)
        {
            cancellation.ThrowIfCancellationRequested();
            hit = ReadImage(point, cancellation);
        }
        return hit is null ? null : hit with { Surface = Sample(hit.Bounds) };
    }

    private static HoverWord? ReadText(ScreenPoint point, out bool chinese)
    {
        chinese = false;
        var at = new Point(point.X, point.Y);
        try
        {
            // The element under the pointer is often a run inside the text control, so its
            // nearest ancestors are tried as well.
            var element = AutomationElement.FromPoint(at);
            for (var level = 0; element is not null && level < 4; level++)
            {
                if (element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern))
                {
                    var range = ((TextPattern)pattern).RangeFromPoint(at);
                    range.ExpandToEnclosingUnit(TextUnit.Word);
                    var spans = HoverWords.AccessibleSpans(range.GetText(100));
                    if (spans.Count == 0) return null;
                    if (spans[0].IsChinese)
                    {
                        chinese = true;
                        return null;
                    }
                    // A wrapped word has a box per line; the pointer must be on one of them.
                    var words = range.GetBoundingRectangles()
                        .Select(box => new HoverWord(spans[0].Word, new ScreenBox(box.X, box.Y, box.Width, box.Height), "uia"));
                    return HoverWords.AtPointer(words, point);
                }
                element = TreeWalker.ControlViewWalker.GetParent(element);
            }
        }
        catch (Exception error) when (error is ElementNotAvailableException or COMException or InvalidOperationException)
        {
            // The element went away or its program does not answer: the pixels are read instead.
        }
        return null;
    }

    private HoverWord? ReadImage(ScreenPoint point, CancellationToken cancellation)
    {
        var origin = new ScreenPoint(Math.Floor(point.X) - CaptureWidth / 2, Math.Floor(point.Y) - CaptureHeight / 2);
        byte[] png;
        using (var capture = new Bitmap(CaptureWidth, CaptureHeight))
        {
            try
            {
                using (var graphics = Graphics.FromImage(capture))
                    graphics.CopyFromScreen((int)origin.X, (int)origin.Y, 0, 0, capture.Size);
            }
            catch (Win32Exception)
            {
                // The screen cannot be read while a secure desktop (UAC, lock screen) is shown.
                return null;
            }
            using var stream = new MemoryStream();
            capture.Save(stream, ImageFormat.Png);
            png = stream.ToArray();
        }
        var word = _reader.Recognize(png, point, origin, 1, cancellation);
        return word is null ? null : HoverWords.AtPointer([word], point);
    }

    // The luminance of the screen under box on a SampleGrid × SampleGrid grid; null when the
    // screen cannot be read.
    private static HoverSurface? Sample(ScreenBox box)
    {
        var width = Math.Max(1, (int)Math.Ceiling(box.Width));
        var height = Math.Max(1, (int)Math.Ceiling(box.Height));
        using var capture = new Bitmap(width, height);
        try
        {
            using var graphics = Graphics.FromImage(capture);
            graphics.CopyFromScreen((int)Math.Floor(box.X), (int)Math.Floor(box.Y), 0, 0, capture.Size);
        }
        catch (Win32Exception)
        {
            return null;
        }
        var samples = new byte[SampleGrid * SampleGrid];
        for (var row = 0; row < SampleGrid; row++)
        for (var column = 0; column < SampleGrid; column++)
        {
            var pixel = capture.GetPixel((2 * column + 1) * width / (2 * SampleGrid), (2 * row + 1) * height / (2 * SampleGrid));
            samples[row * SampleGrid + column] = (byte)((pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000);
        }
        return new HoverSurface(box, samples);
    }

    private void CancelPending()
    {
        var pending = _pending;
        _pending = null;
        pending?.Cancel();
    }

    private void HideCard()
    {
        _shown = null;
        _window?.Hide();
    }

    // Preferences.HoverModifiers: 1 Ctrl, 2 Alt, 4 Shift; every key asked for must be held.
    private bool ModifiersHeld()
    {
        var required = _preferences.HoverModifiers;
        return ((required & 1) == 0 || Held(VkControl)) &&
               ((required & 2) == 0 || Held(VkMenu)) &&
               ((required & 4) == 0 || Held(VkShift));
    }

    private static bool Held(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    private static bool OwnWindowAt(NativePoint cursor)
    {
        var window = WindowFromPoint(cursor);
        if (window == nint.Zero) return false;
        GetWindowThreadProcessId(GetAncestor(window, 2), out var process);
        return process == (uint)Environment.ProcessId;
    }

    // The smallest box holding both; an empty second box (the card without a native window yet)
    // leaves the first as it is.
    private static ScreenBox Union(ScreenBox first, ScreenBox second)
    {
        if (second.Width <= 0 || second.Height <= 0) return first;
        var left = Math.Min(first.X, second.X);
        var top = Math.Min(first.Y, second.Y);
        var right = Math.Max(first.X + first.Width, second.X + second.Width);
        var bottom = Math.Max(first.Y + first.Height, second.Y + second.Height);
        return new ScreenBox(left, top, right - left, bottom - top);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(NativePoint point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
}
