/*
 * Decides when a resting pointer may start a hover: Observe re-arms and restarts the clock when
 * the pointer moves more than 3 units from its anchor, and TryBegin succeeds once per arming after
 * the delay.
 */
namespace MemoLex.Core;

public sealed class HoverMotionGate
{
    public bool Observe(ScreenPoint point, DateTimeOffset now)
    {
        // The first point after construction or Reset only sets the anchor; it does not arm the
        // gate.
        if (_anchor is not { } anchor)
        {
            _anchor = point;
            _since = now;
            return false;
        }

        // Jitter within 3 units keeps the anchor and start time, so it never restarts the delay.
        if (Math.Abs(point.X - anchor.X) <= 3 &&
            Math.Abs(point.Y - anchor.Y) <= 3)
            return false;

        Arm(point, now);
        return true;
    }

    public void Arm(ScreenPoint point, DateTimeOffset now)
    {
        _anchor = point;
        _since = now;
        _armed = true;
        _consumed = false;
    }

    public void Suppress(ScreenPoint? point = null)
    {
        if (point is not null)
            _anchor = point.Value;
        _armed = false;
        _consumed = true;
    }
    public void Reset()
    {
        _anchor = null;
        _armed = false;
        _consumed = false;
    }

    public bool TryBegin(DateTimeOffset now, int delayMs)
    {
        // delayMs is clamped, so 50 waits 100 ms and 5000 waits 3000 ms; success sets _consumed
        // until the next Arm.
        if (!_armed ||
            _consumed ||
            now - _since < TimeSpan.FromMilliseconds(Math.Clamp(delayMs, 100, 3000)))
            return false;

        _consumed = true;
        return true;
    }

    private ScreenPoint? _anchor;
    private DateTimeOffset _since;
    private bool _armed;
    private bool _consumed;
}
