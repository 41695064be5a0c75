/*
 * Declares window operations on native handles (nint) and thread ids (uint): reading the
 * foreground window and current thread, showing, activating, raising, focusing, topmost setting,
 * and an Attach taking two thread ids and a flag.
 */
using System.Windows;
using System.Windows.Interop;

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
