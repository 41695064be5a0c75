/*
 * Brings a given window to the foreground, first with a plain activation request and, if that does
 * not take effect, by attaching this thread's input to the thread that owns the current foreground
 * window and retrying with bring-to-top, focus and a brief topmost toggle. ForegroundWindow drives
 * these steps through IForegroundWindowNative, so a fake can replace the default wrapper around
 * user32 and kernel32 calls. Each input attachment is undone in a finally block, and so is the
 * topmost change unless the caller asks for the window to stay pinned.
 */
using System.Runtime.InteropServices;

namespace MemoLex.Services;

internal interface IForegroundWindowNative
{
    nint Foreground { get; }
    uint CurrentThread { get; }
    uint WindowThread(nint window);
    void Show(nint window);
    bool Activate(nint window);
    void BringToTop(nint window);
    bool Attach(uint current, uint foreground, bool attach);
    void Focus(nint window);
    void Topmost(nint window, bool value);
}

internal sealed class ForegroundWindow
{
    private readonly IForegroundWindowNative _native;

    /// <summary>
    /// A null argument selects the Win32-backed implementation.
    /// </summary>
    public ForegroundWindow(IForegroundWindowNative? native = null)
        => _native = native ?? new WindowsForegroundNative();

    /// <summary>
    /// Returns true only if the window really ends up as the foreground window. A zero handle
    /// returns false before any native call. With pinned set, a topmost flag applied during the
    /// fallback stays in place.
    /// </summary>
    internal bool Activate(nint window, bool pinned)
    {
        if (window == 0)
        {
            return false;
        }

        _native.Show(window);
        // The fast path needs both the call's result and the actual foreground handle to agree
        // before it reports success.
        if (_native.Activate(window) && _native.Foreground == window)
        {
            return true;
        }

        var current = _native.CurrentThread;
        var foreground = _native.WindowThread(_native.Foreground);
        // Attaching is skipped when there is no foreground thread or when it is this thread. The
        // attached flag records whether the detach in the outer finally must run.
        var attached = foreground != 0 && foreground != current && _native.Attach(current, foreground, true);
        try
        {
            _native.BringToTop(window);
            _native.Activate(window);
            _native.Focus(window);
            // Last resort: the window is made topmost and activated once more.
            if (_native.Foreground != window)
            {
                try
                {
                    _native.Topmost(window, true);
                    _native.Activate(window);
                }
                finally
                {
                    if (!pinned)
                    {
                        _native.Topmost(window, false);
                    }
                }
            }
        }
        finally
        {
            if (attached)
            {
                _native.Attach(current, foreground, false);
            }
        }

        return _native.Foreground == window;
    }

    private sealed class WindowsForegroundNative : IForegroundWindowNative
    {
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern nint GetForegroundWindow();

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(nint window, out uint process);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(nint window);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(nint window, int command);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(nint window);

        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
        private static extern bool BringWindowToTop(nint window);

        [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern bool AttachThreadInput(uint current, uint foreground, bool attach);

        [DllImport("user32.dll", EntryPoint = "SetActiveWindow")]
        private static extern nint SetActiveWindow(nint window);

        [DllImport("user32.dll", EntryPoint = "SetFocus")]
        private static extern nint SetFocus(nint window);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

        public nint Foreground => GetForegroundWindow();
        public uint CurrentThread => GetCurrentThreadId();
        /// <summary>
        /// A zero handle yields thread id zero, which Activate treats as having no foreground
        /// thread to attach to.
        /// </summary>
        public uint WindowThread(nint window) => window == 0 ? 0 : GetWindowThreadProcessId(window, out _);
        /// <summary>
        /// A different show command is passed when the window is minimized.
        /// </summary>
        public void Show(nint window) => ShowWindow(window, IsIconic(window) ? 9 : 5);
        public bool Activate(nint window) => SetForegroundWindow(window);
        public void BringToTop(nint window) => BringWindowToTop(window);
        public bool Attach(uint current, uint foreground, bool attach) => AttachThreadInput(current, foreground, attach);
        public void Focus(nint window)
        {
            _ = SetActiveWindow(window);
            _ = SetFocus(window);
        }

        /// <summary>
        /// The value chooses between two special insert-after handles passed to SetWindowPos.
        /// </summary>
        public void Topmost(nint window, bool value)
            => SetWindowPos(window, value ? new nint(-1) : new nint(-2), 0, 0, 0, 0, 0x0003 | 0x0040);
    }
}
