/*
 * Runs a flashcard drill over a word list in groups of ten. A queue reorders words by how well
 * each was recalled, and progress can be saved and restored as a snapshot. The constructor and
 * Reset both deduplicate the list and open the first group. StartNextGroup moves the next slice
 * into the queue only once the queue is empty. _cursor counts the words already pulled into
 * groups, so words behind it that are no longer queued count as mastered. TryRestore reorders the
 * current list so that a restored cursor and queue stay consistent with it.
 */
namespace MemoLex.Core;

public sealed record FlashcardProgressSnapshot(
    string[] Words,
    int Cursor,
    int GroupNumber,
    int GroupWordCount,
    string[] Queue,
    DateTimeOffset? UpdatedAt = null);

public sealed class FlashcardPractice
{
    public const int GroupSize = 10;

    /// <summary>
    /// Holds the drill order. _cursor indexes the first word not yet placed in any group.
    /// </summary>
    private string[] _words;
    private readonly List<string> _queue = [];
    private int _cursor;
    /// <summary>
    /// Set when a snapshot was applied, which makes HasProgress true even before any answer is
    /// given.
    /// </summary>
    private bool _restored;

    public FlashcardPractice(IEnumerable<string> words, FlashcardProgressSnapshot? saved = null)
    {
        _words = Normalize(words);
        if (saved is not null && TryRestore(saved))
        {
            _restored = true;
            return;
        }
        _restored = false;
        _cursor = 0;
        GroupNumber = 0;
        GroupWordCount = 0;
        _queue.Clear();
        if (_words.Length > 0) StartNextGroup();
    }

    public int TotalWordCount => _words.Length;
    public int GroupNumber { get; private set; }
    /// <summary>
    /// Adds the finished groups to the ceiling of the remaining words over ten: with 25 words and
    /// cursor 10 after group 1, this is 1 + (15 + 9) / 10 = 3.
    /// </summary>
    public int GroupCount => GroupNumber + (_words.Length - _cursor + GroupSize - 1) / GroupSize;
    public int GroupWordCount { get; private set; }
    public int Remaining => _queue.Count;
    /// <summary>
    /// Counts words taken into groups but no longer queued: cursor 10 with 4 still queued gives 6
    /// mastered.
    /// </summary>
    public int MasteredCount => Math.Clamp(_cursor - _queue.Count, 0, _words.Length);
    public string? Current => _queue.Count > 0 ? _queue[0] : null;
    public bool HasNextGroup => _cursor < _words.Length;
    /// <summary>
    /// A fresh first group's queue equals the first GroupWordCount words. Any reordering or removal
    /// from answering breaks that equality.
    /// </summary>
    public bool HasProgress => _restored || MasteredCount > 0 || GroupNumber > 1 ||
        (_words.Length > 0 && !_queue.SequenceEqual(_words.Take(GroupWordCount), StringComparer.OrdinalIgnoreCase));

    public bool StartNextGroup()
    {
        // Refuses while words remain queued, so a group must be cleared before the next one
        // starts.
        if (Remaining > 0 || !HasNextGroup) return false;
        var group = _words.Skip(_cursor).Take(GroupSize).ToArray();
        _queue.AddRange(group);
        _cursor += group.Length;
        GroupNumber++;
        GroupWordCount = group.Length;
        return true;
    }

    public void Answer(FlashcardAnswer answer)
    {
        if (Current is not { } word) return;
        _queue.RemoveAt(0);
        // Any answer other than these two leaves the word out of the queue, where it counts as
        // mastered.
        switch (answer)
        {
            case FlashcardAnswer.Vague:
                // A vague word comes back three cards later, or goes to the end when fewer than
                // three remain. With 5 left after removal, it is inserted at index 3.
                _queue.Insert(Math.Min(3, Remaining), word);
                break;
            case FlashcardAnswer.Forgotten:
                _queue.Add(word);
                break;
        }
    }

    /// <summary>
    /// A null list restarts over the current word order, which after a restore is the rebuilt
    /// order.
    /// </summary>
    public void Reset(IEnumerable<string>? words = null)
    {
        if (words is not null) _words = Normalize(words);
        _restored = false;
        _cursor = 0;
        GroupNumber = 0;
        GroupWordCount = 0;
        _queue.Clear();
        if (_words.Length > 0) StartNextGroup();
    }

    public FlashcardProgressSnapshot ExportSnapshot() => new(
        _words.ToArray(), _cursor, GroupNumber, GroupWordCount, _queue.ToArray(), DateTimeOffset.UtcNow);

    /// <summary>用本次词单的真实大小写恢复。</summary>
    private bool TryRestore(FlashcardProgressSnapshot saved)
    {
        if (_words.Length == 0 || saved.Words is not { Length: > 0 } || saved.Queue is null) return false;

        // Maps each current word, ignoring case, to its current spelling, so restored entries take
        // the current list's casing.
        var currentByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var word in _words) currentByKey.TryAdd(word, word);

        var savedWords = Normalize(saved.Words);
        if (savedWords.Length == 0) return false;

        var cursor = Math.Clamp(saved.Cursor, 0, savedWords.Length);
        var restoredQueue = new List<string>();
        var restoredKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Queued words still in the current list are kept once each, in saved order. Words the
        // list no longer has are dropped.
        foreach (var savedWord in saved.Queue)
        {
            if (string.IsNullOrWhiteSpace(savedWord)) continue;
            var key = savedWord.Trim();
            if (currentByKey.TryGetValue(key, out var current) && restoredKeys.Add(current))
                restoredQueue.Add(current);
        }

        var visited = new List<string>();
        // Seeded with the queue, so a queued word is not also counted as visited or remaining.
        var visitedKeys = new HashSet<string>(restoredKeys, StringComparer.OrdinalIgnoreCase);
        foreach (var savedWord in savedWords.Take(cursor))
        {
            if (currentByKey.TryGetValue(savedWord, out var current) && visitedKeys.Add(current))
                visited.Add(current);
        }

        var remainder = new List<string>();
        foreach (var savedWord in savedWords.Skip(cursor))
        {
            if (currentByKey.TryGetValue(savedWord, out var current) && visitedKeys.Add(current))
                remainder.Add(current);
        }
        // Current words absent from the snapshot go after the saved remainder.
        foreach (var word in _words)
        {
            if (visitedKeys.Add(word)) remainder.Add(word);
        }

        if (visited.Count == 0 && restoredQueue.Count == 0) return false;

        // The order is seen words, then the queue, then the rest, so the cursor ends just past the
        // queue: 4 visited and 3 queued give cursor 7.
        _words = [.. visited, .. restoredQueue, .. remainder];
        _cursor = visited.Count + restoredQueue.Count;
        _queue.Clear();
        _queue.AddRange(restoredQueue);
        GroupNumber = Math.Max(1, saved.GroupNumber);
        // GroupWordCount is at least the queue length and at most ten, unless the queue itself is
        // longer than ten.
        GroupWordCount = Math.Clamp(Math.Max(restoredQueue.Count, saved.GroupWordCount), restoredQueue.Count, Math.Max(restoredQueue.Count, GroupSize));
        return true;
    }

    private static string[] Normalize(IEnumerable<string> words) => words
        .Where(word => !string.IsNullOrWhiteSpace(word)).Select(word => word.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
}
