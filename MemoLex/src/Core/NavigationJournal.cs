/*
 * Keeps a bounded back/forward history, where _index points at the current entry and -1 means
 * empty. GoBack and GoForward only move _index. The entries ahead of it remain until Navigate to a
 * new location truncates them.
 */
namespace MemoLex.Core;

/// <summary>
/// 简单导航栈。后退后的新跳转会截断旧的前进方向。
/// </summary>
public sealed class NavigationJournal<T> where T : class {
    /// <summary>
    /// Decides whether a new state is the same location as the current one, in which case it
    /// replaces the entry instead of adding one.
    /// </summary>
    private readonly Func<T, T, bool> _sameLocation;
    private readonly List<T> _entries;
    private readonly int _capacity;
    private int _index;

    public NavigationJournal(Func<T, T, bool> sameLocation, int capacity = 120) {
        _sameLocation = sameLocation;
        _entries = new List<T>();
        // The capacity is at least 2 so that going back stays possible; for example, a capacity of
        // 0 becomes 2.
        _capacity = Math.Max(2, capacity);
        _index = -1;
    }

    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index >= 0 && _index < _entries.Count - 1;
    public T Current => _index >= 0 ? _entries[_index] : null;
    public T BackDestination => CanGoBack ? _entries[_index - 1] : null;
    public T ForwardDestination => CanGoForward ? _entries[_index + 1] : null;
    public int Count => _entries.Count;

    /// <summary>原地更新当前条目；尚无条目时按一次跳转记录。</summary>
    public void UpdateCurrent(T state) {
        if (_index < 0) {
            Navigate(state);
            return;
        }
        _entries[_index] = state;
    }

    /// <summary>记录一次显式跳转；重复目标只原地更新，后退后的新跳转会截断前进历史。</summary>
    public void Navigate(T state) {
        T current = Current;
        if (current != null && _sameLocation(current, state)) {
            _entries[_index] = state;
            return;
        }
        if (_index < _entries.Count - 1)
            _entries.RemoveRange(_index + 1, _entries.Count - _index - 1);
        _entries.Add(state);
        // When the list is full, the oldest entry is dropped. _index is then reset to the last
        // entry, so the shift cannot misalign it.
        if (_entries.Count > _capacity)
            _entries.RemoveAt(0);
        _index = _entries.Count - 1;
    }

    public T GoBack() => CanGoBack ? _entries[--_index] : null;
    public T GoForward() => CanGoForward ? _entries[++_index] : null;
}
