/*
 * Keeps a list of words, deduplicated ignoring case, in review, alphabetical or random order, with
 * a cursor on the current word. Reset rebuilds the order and can keep the current word selected.
 * Advance moves the cursor and, in random mode, reshuffles after each full pass.
 */
namespace MemoLex.Services;

internal sealed class StubbornWordRotation
{
    private readonly Random _random = Random.Shared;
    private int _position;

    internal IReadOnlyList<StubbornWord> Words { get; private set; } = Array.Empty<StubbornWord>();
    internal StubbornSortMode Mode { get; private set; } = StubbornSortMode.Review;
    internal StubbornWord? Current => Words.Count == 0 ? null : Words[_position];

    internal void Reset(
        IEnumerable<StubbornWord> words,
        StubbornSortMode mode,
        bool descending = false,
        bool preserveCurrent = false)
    {
        // DistinctBy keeps the first entry for each spelling, ignoring case.
        var unique = words.DistinctBy(word => word.Spelling, StringComparer.OrdinalIgnoreCase).ToArray();
        string? previous = preserveCurrent ? Current?.Spelling : null;
        // Refreshing the same set of words in random mode keeps the existing shuffle and position
        // and only swaps in the updated word objects.
        if (preserveCurrent && Mode == StubbornSortMode.Random && mode == Mode && Words.Count == unique.Length)
        {
            var updated = unique.ToDictionary(word => word.Spelling, StringComparer.OrdinalIgnoreCase);
            if (Words.All(word => updated.ContainsKey(word.Spelling)))
            {
                Words = Words.Select(word => updated[word.Spelling]).ToArray();
                return;
            }
        }
        Mode = mode;
        _position = 0;
        // Review order puts the earliest next study date first and undated words last, with ties
        // broken by spelling.
        StubbornWord[] sorted = mode switch
        {
            StubbornSortMode.Alphabetical => descending
                ? unique.OrderByDescending(word => word.Spelling, StringComparer.OrdinalIgnoreCase).ToArray()
                : unique.OrderBy(word => word.Spelling, StringComparer.OrdinalIgnoreCase).ToArray(),
            StubbornSortMode.Random => Shuffled(unique, null),
            _ => unique.OrderBy(word => word.NextStudyDate ?? DateTimeOffset.MaxValue)
                .ThenBy(word => word.Spelling, StringComparer.OrdinalIgnoreCase).ToArray()
        };
        if (previous is not null)
        {
            int found = Array.FindIndex(sorted, word => word.Spelling.Equals(previous, StringComparison.OrdinalIgnoreCase));
            // In random mode the kept word is swapped to the front. In other modes the cursor
            // moves to it, or to 0 if it is gone.
            if (found > 0 && mode == StubbornSortMode.Random)
            {
                (sorted[0], sorted[found]) = (sorted[found], sorted[0]);
            }
            else
            {
                _position = Math.Max(0, found);
            }
        }
        Words = sorted;
    }

    internal void Advance()
    {
        if (Words.Count < 2)
        {
            return;
        }
        string previous = Current!.Spelling;
        if (++_position < Words.Count)
        {
            return;
        }
        _position = 0;
        // A new shuffle after each pass avoids starting with the word just shown, so that word is
        // not repeated back to back.
        if (Mode == StubbornSortMode.Random)
        {
            Words = Shuffled(Words, previous);
        }
    }

    private StubbornWord[] Shuffled(IEnumerable<StubbornWord> words, string? avoidFirst)
    {
        var shuffled = words.ToArray();
        _random.Shuffle(shuffled);
        if (shuffled.Length > 1 && shuffled[0].Spelling.Equals(avoidFirst, StringComparison.OrdinalIgnoreCase))
        {
            // Next(1, Length) picks an index from 1 to the last, so the front word is swapped with
            // some other position.
            int replacement = _random.Next(1, shuffled.Length);
            (shuffled[0], shuffled[replacement]) = (shuffled[replacement], shuffled[0]);
        }
        return shuffled;
    }
}
