namespace MemoLex.Core;

/// <summary>
/// 双击 Ctrl+C 信号：首次复制时记录的剪贴板序号与前台窗口句柄。
/// </summary>
public sealed record DoubleCopySignal(uint InitialSequence, IntPtr Foreground);

/// <summary>
/// v2.3.8: 双击 Ctrl+C 识别（纯逻辑，无 WPF/系统依赖以便单元测试）。
/// 两次 C 键 down 须满足：非注入 / 按住 Ctrl / 无其他修饰键 / 前台窗口非空且一致 / 间隔≤750ms，
/// 中间没有按下其他非 Ctrl 键。本类自身无锁、不做 I/O。
/// </summary>
public sealed class DoubleCopyDetector
{
    /// <summary>
    /// _cHeld tracks whether C is physically down so auto-repeat downs never count as a second
    /// press.
    /// </summary>
    private bool _cHeld;
    private long? _firstAt;
    private uint _sequence;
    private IntPtr _foreground;

    /// <summary>两次 C 之间的最大允许间隔。</summary>
    private const long WindowMilliseconds = 750;

    /// <summary>
    /// 钩子安装/主窗口销毁时调用，避免上次未配对的 C 残留。
    /// </summary>
    public void Reset()
    {
        _firstAt = null;
        _cHeld = false;
    }

    /// <summary>
    /// 处理钩子按键。
    /// 非 C 键：keydown 且不是 Ctrl（17/162/163）时清零首次。
    /// C keyup：清 _cHeld。
    /// C keydown：按住期间的重复 down 忽略；无 Ctrl、带其他修饰键或前台为空时清零首次；
    /// 与首次间隔及前台窗口都符合时返回信号并清零，否则本次记为新的首次。
    /// </summary>
    /// <param name="foreground">调用方预先取得的前台窗口句柄；此方法不走 P/Invoke 以便测试。</param>
    public DoubleCopySignal? Key(int key, bool down, bool control, bool otherModifier,
        bool injected, long milliseconds, uint sequence, IntPtr foreground)
    {
        // Injected keys return before any state change, so synthetic input neither pairs nor
        // breaks a pending first press.
        if (injected)
        {
            return null;                                 // 忽略注入键，且不清零首次
        }

        if (key != 67)                                   // 仅监听 C
        {
            // Ctrl keydowns (17, 162, 163) are exempt, otherwise re-pressing Ctrl between the two
            // C presses would cancel the pair.
            if (down && key != 17 && key != 162 && key != 163)
            {
                // 两次 C 之间按下了其他键（Ctrl 除外）→ 先前的 C 不再配对。
                _firstAt = null;
            }
            return null;
        }

        // C 键 down
        if (down)
        {
            // 按住不放时的自动重复 down 不推进，也不清零首次。
            if (_cHeld)
            {
                return null;
            }
            _cHeld = true;
            // A C press that fails the preconditions clears the first press without becoming a new
            // one.
            if (!control || otherModifier || foreground == IntPtr.Zero)
            {
                _firstAt = null;
                return null;
            }
            if (_firstAt is { } first)
            {
                // A negative gap from a clock going backwards fails the range check, so that press
                // simply becomes the new first one.
                if (milliseconds - first is >= 0 and <= WindowMilliseconds
                    && foreground == _foreground)
                {
                    _firstAt = null;                           // 配对成功清零
                    // The signal carries the sequence number saved at the first press, letting the
                    // caller compare against the clipboard as it was then.
                    return new DoubleCopySignal(_sequence, foreground);
                }
            }
            // Reached on a mismatch or timeout too: this press replaces the first one, so three
            // quick presses pair the second with the third.
            _firstAt = milliseconds;
            _sequence = sequence;
            _foreground = foreground;
            return null;
        }

        // C keyup
        _cHeld = false;
        return null;
    }
}
