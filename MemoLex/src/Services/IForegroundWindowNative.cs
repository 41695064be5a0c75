/*
 * Wraps native window calls: it reads the foreground window and thread ids, attaches input
 * threads, and shows, activates, focuses or pins a window topmost.
 */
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
