using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using MemoLex.Core;

namespace MemoLex.Desktop;

/// <summary>
/// Watches the keyboard system-wide (a low-level hook) for Ctrl+C pressed twice in quick
/// succession, which DoubleCopyDetector decides, and calls back on the installing thread once the
/// clipboard holds what was copied. The hook lives until Dispose.
/// </summary>
internal sealed class DoubleCopyWatcher : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const uint LlkhfInjected = 0x10;
    private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkLWin = 0x5B, VkRWin = 0x5C;
    private const int KeyC = 67;

    // How long the copy of the second press may take to reach the clipboard, and how often it is
    // looked at meanwhile.
    private const int ClipboardWaitMilliseconds = 600;
    private const int ClipboardPollMilliseconds = 30;

    private readonly DoubleCopyDetector _detector = new();
    private readonly Action _copied;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Held in a field so the delegate handed to SetWindowsHookEx stays reachable while the hook
    /// is installed.
    /// </summary>
    private readonly LowLevelKeyboardProc _proc;
    private nint _hook;
    private int _signal;

    /// <summary>
    /// copied runs on the calling thread (which must pump messages, as a UI thread does) after a
    /// double Ctrl+C, once the clipboard has changed since the first press; the caller reads the
    /// clipboard itself. Throws when the hook cannot be installed.
    /// </summary>
    internal DoubleCopyWatcher(Action copied)
    {
        _copied = copied;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _proc = HookCallback;
        _detector.Reset();
        _hook = SetWindowsHookEx(WhKeyboardLl, _proc, nint.Zero, 0);
        if (_hook == nint.Zero) throw new Win32Exception();
    }

    public void Dispose()
    {
        if (_hook == nint.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
        // A signal still waiting for the clipboard is dropped.
        _signal++;
        _detector.Reset();
    }

    private nint HookCallback(int code, nint message, nint data)
    {
        // A negative code must be passed on untouched. The callback runs inside the system's
        // input processing, so it only feeds the detector and queues the rest.
        if (code >= 0 && _hook != nint.Zero)
        {
            var info = Marshal.PtrToStructure<KbdLlHookStruct>(data);
            var key = (int)info.VkCode;
            var down = (int)message is WmKeyDown or WmSysKeyDown;
            // The modifiers, the foreground window and the clipboard number only matter for C.
            var isC = key == KeyC;
            var signal = _detector.Key(key, down, isC && Held(VkControl),
                isC && (Held(VkShift) || Held(VkMenu) || Held(VkLWin) || Held(VkRWin)),
                (info.Flags & LlkhfInjected) != 0, Environment.TickCount64,
                isC ? GetClipboardSequenceNumber() : 0, isC ? GetForegroundWindow() : nint.Zero);
            if (signal is not null)
            {
                var id = ++_signal;
                _dispatcher.BeginInvoke(() => _ = WaitForCopyAsync(signal, id));
            }
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    // The second press's copy reaches the clipboard after the hook has seen the key, so this waits
    // until the clipboard number moves past the one of the first press. Nothing is reported when
    // it never does (nothing was selected), or when a newer signal or Dispose came first.
    private async Task WaitForCopyAsync(DoubleCopySignal signal, int id)
    {
        for (var waited = 0; waited <= ClipboardWaitMilliseconds; waited += ClipboardPollMilliseconds)
        {
            if (id != _signal) return;
            if (GetClipboardSequenceNumber() != signal.InitialSequence)
            {
                // A moment more lets the copying program finish writing every format.
                await Task.Delay(ClipboardPollMilliseconds);
                if (id == _signal) _copied();
                return;
            }
            await Task.Delay(ClipboardPollMilliseconds);
        }
    }

    private static bool Held(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    private delegate nint LowLevelKeyboardProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
