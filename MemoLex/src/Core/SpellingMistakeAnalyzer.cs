using System.IO;
using System.Text.Json;

namespace MemoLex.Core;

/// <summary>
/// Explains likely real-word spelling mistakes without marking every word-level lexical choice as a mistake.
/// </summary>
public sealed record SpellingMistakeAnalysis(string PatternKey, string Kind, string ContextMask,
    string Question, string CorrectOption, string WrongOption, string Explanation);

/// <summary>
/// One observed misspelling and its targeted micro-drill.
/// </summary>
public sealed record SpellingMistakeRecord(
    string Word,
    string PatternKey,
    string Kind,
    string LastWrongInput,
    string ContextMask,
    string Question,
    string CorrectOption,
    string WrongOption,
    string Explanation,
    int MistakeCount,
    int CleanStreak,
    DateTimeOffset UpdatedAt);

/// <summary>
/// One short fill-in-the-blank drill targeted at a spelling mistake.
/// </summary>
public sealed record SpellingMicroDrill(
    string Word,
    string ContextMask,
    string Question,
    string CorrectOption,
    string WrongOption,
    string Explanation,
    string LastWrongInput,
    int MistakeCount);

/// <summary>
/// Offline spelling failure classifier and local mistake ledger.
/// </summary>
public static class SpellingMistakeAnalyzer
{
    /// <summary>
    /// Classifies only believable same-word misspellings. Arbitrary multi-choice
    /// mistakes stay out of the ledger so the persisted file cannot grow without
    /// a defined, finite pattern space.
    /// </summary>
    /// <param name="expectedRaw">Original vocabulary word, such as "receive".</param>
    /// <param name="typedRaw">Raw learner attempt, such as "recieve".</param>
    /// <returns>A finite drill, or null for unrelated words/noise.</returns>
    public static SpellingMistakeAnalysis? Analyze(string expectedRaw, string typedRaw)
    {
        // Trimming and lowercasing first means every index below refers to the normalized strings,
        // never to the raw input.
        string expected = expectedRaw.Trim().ToLowerInvariant();
        string typed = typedRaw.Trim().ToLowerInvariant();

        // Very short words, identical answers and inputs under three letters give no slip worth
        // drilling.
        if (expected.Length < 4 || typed.Length < 3 || expected == typed) return null;
        // Only ASCII letters are accepted, so the letter runs and masks below never have to handle
        // spaces, hyphens or accents.
        if (!expected.All(char.IsAsciiLetter) || !typed.All(char.IsAsciiLetter)) return null;

        // A clearly truncated start of the word is not a typo.
        if (typed.Length < expected.Length - 2 && expected.StartsWith(typed, StringComparison.Ordinal))
            return null;
        // Beyond three letters of length difference the attempt is treated as a different word,
        // not a slip.
        if (Math.Abs(expected.Length - typed.Length) > 3) return null;

        int prefix = 0;
        while (prefix < expected.Length && prefix < typed.Length && expected[prefix] == typed[prefix])
            prefix++;

        int suffix = 0;
        // The suffix may not reach into the shared prefix on either string, so both spans below
        // always have a length of zero or more. For "letter" against "lettter" the prefix is 4 and
        // the suffix stops at 2, the most "letter" has left.
        while (suffix < expected.Length - prefix &&
               suffix < typed.Length - prefix &&
               expected[expected.Length - 1 - suffix] == typed[typed.Length - 1 - suffix])
        {
            suffix++;
        }

        // The spans are the differing middle parts. For "receive" and "recieve": prefix 3 ("rec"),
        // suffix 2 ("ve"), so the spans are "ei" and "ie".
        string expectedSpan = expected.Substring(prefix, expected.Length - prefix - suffix);
        string typedSpan = typed.Substring(prefix, typed.Length - prefix - suffix);

        if (expectedSpan.Length == 0 && typedSpan.Length == 0) return null;
        // A difference longer than three letters on either side is too large for a two-choice
        // drill.
        if (expectedSpan.Length > 3 || typedSpan.Length > 3) return null;

        // Too little shared context around the difference means the words are unrelated.
        if (prefix + suffix < Math.Max(2, expected.Length / 2)) return null;

        // Two swapped letters, as in "ei" against "ie", give a transposition drill with the mask
        // "rec ___ ve".
        if (expectedSpan.Length == 2 && typedSpan.Length == 2 &&
            expectedSpan[0] == typedSpan[1] && expectedSpan[1] == typedSpan[0])
        {
            string transposePrefix = expected.Substring(0, prefix);
            string transposeSuffix = expected.Substring(expected.Length - suffix);
            string transposeMask = (transposePrefix + " ___ " + transposeSuffix).Trim();
            return new SpellingMistakeAnalysis(
                $"transpose:{prefix}:{expectedSpan}:{typedSpan}",
                "Transposition",
                transposeMask,
                $"这里的字母顺序是 {expectedSpan} 还是 {typedSpan}？",
                expectedSpan,
                typedSpan,
                $"正确顺序是 {expectedSpan}：{transposePrefix}·{expectedSpan}·{transposeSuffix}");
        }

        // An extra letter only counts as a doubling when it repeats a neighbouring letter of the
        // expected word. Otherwise the case falls through to the wide-span branch at the end.
        if (expectedSpan.Length == 0 && typedSpan.Length == 1)
        {
            char doubled = typedSpan[0];
            bool leftDouble = prefix > 0 && expected[prefix - 1] == doubled;
            bool rightDouble = suffix > 0 && expected[expected.Length - suffix] == doubled;
            if (leftDouble || rightDouble)
            {
                // Walk out to the whole run of that letter, so the options show the full run.
                // "letter" typed "lettter" gives the run "tt" at index 2 and the options "tt"
                // against "ttt".
                int start = leftDouble ? prefix - 1 : prefix;
                while (start > 0 && expected[start - 1] == doubled) start--;
                int end = start;
                while (end < expected.Length && expected[end] == doubled) end++;
                int count = end - start;
                string shown = new(doubled, count);
                string hidden = new(doubled, count + 1);
                string headDouble = expected[..start];
                string tailDouble = expected[end..];
                string doubleMask = (headDouble + " ___ " + tailDouble).Trim();
                return new SpellingMistakeAnalysis(
                    $"double:{start}:{shown}:{hidden}",
                    "DoubleLetter",
                    doubleMask,
                    $"这里是一个 {doubled} 还是两个 {doubled}？",
                    shown,
                    hidden,
                    $"正确是 {count} 个 {doubled}：{headDouble}·{shown}·{tailDouble}");
            }
        }

        // A dropped letter is a doubling slip only when it belongs to a run. "letter" typed
        // "leter" gives "tt" against "t" with the mask "le ___ er".
        if (expectedSpan.Length == 1 && typedSpan.Length == 0)
        {
            char letter = expectedSpan[0];
            bool leftRun = prefix > 0 && expected[prefix - 1] == letter;
            bool rightRun = suffix > 0 && expected[expected.Length - suffix] == letter;
            if (leftRun || rightRun)
            {
                int start = leftRun ? prefix - 1 : prefix;
                while (start > 0 && expected[start - 1] == letter) start--;
                int end = start;
                while (end < expected.Length && expected[end] == letter) end++;
                int correct = end - start;
                string full = new(letter, correct);
                // The run here is always at least 2 long, so the shorter option never becomes
                // empty. The floor of 1 keeps that true even so.
                string shorter = new(letter, Math.Max(1, correct - 1));
                string headRun = expected[..start];
                string tailRun = expected[end..];
                string runMask = (headRun + " ___ " + tailRun).Trim();
                return new SpellingMistakeAnalysis(
                    $"double:{start}:{full}:{shorter}",
                    "DoubleLetter",
                    runMask,
                    $"这里是一个 {letter} 还是两个 {letter}？",
                    full,
                    shorter,
                    $"正确是 {correct} 个 {letter}：{headRun}·{full}·{tailRun}");
            }
        }

        // Any other difference with letters on both sides is a plain substitution of up to three
        // letters.
        if (expectedSpan.Length >= 1 && typedSpan.Length >= 1)
        {
            string head = expected[..prefix];
            string tail = expected[(expected.Length - suffix)..];
            string mask = (head + " ___ " + tail).Trim();
            return new SpellingMistakeAnalysis(
                $"sub:{prefix}:{expectedSpan}:{typedSpan}",
                "Substitution",
                mask,
                $"空缺处应该填 {expectedSpan} 还是 {typedSpan}？",
                expectedSpan,
                typedSpan,
                $"正确拼写是 {expectedSpan}：{head}·{expectedSpan}·{tail}");
        }

        // Remaining missing or extra letters: widen the blank by one shared
        // letter so the drill keeps some local context.
        int forwardBoundary = Math.Max(0, prefix - (prefix > 0 ? 1 : 0));
        // The blank is widened on one side only. Take one shared letter before the difference, or
        // one after it when there is no prefix. For "house" typed "houese", the bounds 2..3 give
        // "u" against "ue" with the mask "ho ___ se".
        int backwardBoundary = Math.Min(
            expected.Length,
            expected.Length - suffix + (suffix > 0 && forwardBoundary == prefix ? 1 : 0));

        string expectedCommon = expected[forwardBoundary..backwardBoundary];
        // The end in the typed word keeps the same tail length as the expected word. It is clamped
        // so the range stays valid when the lengths differ.
        int typedEnd = Math.Clamp(typed.Length - (expected.Length - backwardBoundary), forwardBoundary, typed.Length);
        string typedCommon = typed[forwardBoundary..typedEnd];

        // An empty or identical pair would make a drill with no real choice, so no record is made.
        if (expectedCommon.Length == 0 || typedCommon.Length == 0 || expectedCommon == typedCommon)
            return null;

        string headWide = expected[..forwardBoundary];
        string tailWide = expected[backwardBoundary..];
        string wideMask = (headWide + " ___ " + tailWide).Trim();
        return new SpellingMistakeAnalysis(
            $"span:{forwardBoundary}:{expectedCommon}:{typedCommon}",
            "MissingOrExtra",
            wideMask,
            $"空缺处该写 {expectedCommon} 还是 {typedCommon}？",
            expectedCommon,
            typedCommon,
            $"正确拼写是 {expectedCommon}：{headWide}·{expectedCommon}·{tailWide}");
    }
}

/// <summary>
/// Local file-backed mistake ledger. All access is serialized; the file is
/// bounded and written through a temporary file to avoid corrupting the learner's data.
/// </summary>
public sealed class SpellingMistakeStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private bool _loaded;
    /// <summary>
    /// Keys ignore case but not surrounding spaces, so every caller trims before any lookup.
    /// </summary>
    private Dictionary<string, SpellingMistakeRecord> _records =
        new(StringComparer.OrdinalIgnoreCase);

    public SpellingMistakeStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MemoLex",
            "spelling-mistakes.json");
    }

    // Bounded number of tracked words. The least recent patterns are discarded first.
    public const int MaxWords = 500;
    /// <summary>
    /// A word leaves the ledger after this many clean successes in a row.
    /// </summary>
    public const int MasteredCleanStreak = 2;

    /// <summary>
    /// Records a real misspelling. Non-spelling failures are ignored because
    /// they belong to ordinary word repetition, not a spelling micro-session.
    /// </summary>
    public SpellingMistakeRecord? RecordMistake(string word, string typed)
    {
        // Analysis runs before the lock. Noise and unrelated words never load or touch the file.
        SpellingMistakeAnalysis? analysis = SpellingMistakeAnalyzer.Analyze(word, typed);
        if (analysis is null) return null;

        string key = word.Trim();
        string normalized = typed.Trim();

        lock (_gate)
        {
            EnsureLoaded();

            int count = 1;
            if (_records.TryGetValue(key, out SpellingMistakeRecord? existing))
            {
                // The same pattern again adds one to the count. A new pattern for the same word
                // replaces the drill but keeps the earlier count instead of adding to it.
                count = existing.PatternKey == analysis.PatternKey
                    ? existing.MistakeCount + 1
                    : Math.Max(1, existing.MistakeCount);
            }

            // Any new mistake resets the clean streak to 0, so mastery always needs consecutive
            // clean hits after the latest slip.
            var next = new SpellingMistakeRecord(
                key,
                analysis.PatternKey,
                analysis.Kind,
                normalized,
                analysis.ContextMask,
                analysis.Question,
                analysis.CorrectOption,
                analysis.WrongOption,
                analysis.Explanation,
                count,
                0,
                DateTimeOffset.UtcNow);

            _records[key] = next;
            // Trim before persisting, so the file never holds more than MaxWords records.
            TrimLocked();
            PersistLocked();
            return next;
        }
    }

    /// <summary>
    /// Records a clean direct success after the micro-session. Two clean hits
    /// remove the word from the ledger.
    /// </summary>
    public void RecordCleanSuccess(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return;

        string key = word.Trim();
        lock (_gate)
        {
            EnsureLoaded();
            if (!_records.TryGetValue(key, out SpellingMistakeRecord? existing))
                return;

            // Reaching the threshold removes the record rather than storing the full streak.
            // Stored records therefore normally stay below MasteredCleanStreak.
            int streak = existing.CleanStreak + 1;
            if (streak >= MasteredCleanStreak)
            {
                _records.Remove(key);
            }
            else
            {
                _records[key] = existing with
                {
                    CleanStreak = streak,
                    UpdatedAt = DateTimeOffset.UtcNow,
                };
            }
            PersistLocked();
        }
    }

    /// <summary>
    /// Gets the small targeted drill for a word that still has an unmastered
    /// spelling mistake. Null means there is no active drill for the word.
    /// </summary>
    public SpellingMicroDrill? GetActiveDrill(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return null;

        lock (_gate)
        {
            EnsureLoaded();
            if (!_records.TryGetValue(word.Trim(), out SpellingMistakeRecord? record))
                return null;
            // This also screens out a loaded file that holds a record already at the threshold.
            if (record.CleanStreak >= MasteredCleanStreak) return null;
            return new SpellingMicroDrill(
                record.Word,
                record.ContextMask,
                record.Question,
                record.CorrectOption,
                record.WrongOption,
                record.Explanation,
                record.LastWrongInput,
                record.MistakeCount);
        }
    }

    /// <summary>
    /// Snapshot of the active records, most frequent mistakes first.
    /// </summary>
    public IReadOnlyList<SpellingMistakeRecord> ListActive()
    {
        lock (_gate)
        {
            EnsureLoaded();
            return _records.Values
                .Where(r => r.CleanStreak < MasteredCleanStreak)
                .OrderByDescending(r => r.MistakeCount)
                .ThenByDescending(r => r.UpdatedAt)
                .ToArray();
        }
    }

    /// <summary>Number of words that still have an unmastered drill.</summary>
    public int ActiveCount
    {
        get
        {
            lock (_gate)
            {
                EnsureLoaded();
                return _records.Values.Count(r => r.CleanStreak < MasteredCleanStreak);
            }
        }
    }

    /// <summary>Size of the ledger file on disk; a missing or unreadable file reports 0.</summary>
    public long FileSizeBytes
    {
        get
        {
            lock (_gate)
            {
                try { return File.Exists(_path) ? new FileInfo(_path).Length : 0L; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0L; }
            }
        }
    }

    /// <summary>Forgets every recorded mistake and deletes the ledger file.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Clearing marks the store loaded, so a file whose deletion fails is not read back later.
            EnsureLoaded();
            _records.Clear();
            _loaded = true;
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private void TrimLocked()
    {
        // Keep the most recently updated records. Older ones are dropped even when their mistake
        // counts are high.
        if (_records.Count <= MaxWords) return;

        _records = _records.Values
            .OrderByDescending(r => r.UpdatedAt)
            .Take(MaxWords)
            .ToDictionary(r => r.Word, r => r, StringComparer.OrdinalIgnoreCase);
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set only once the file has been read or found missing. A file that cannot be
        // read is retried on the next access, and nothing is written over it meanwhile.
        try
        {
            if (!File.Exists(_path)) { _loaded = true; return; }
            var records = JsonSerializer.Deserialize<List<SpellingMistakeRecord>>(File.ReadAllText(_path), JsonOptions);
            _loaded = true;
            if (records is null) return;

            _records = new Dictionary<string, SpellingMistakeRecord>(StringComparer.OrdinalIgnoreCase);
            foreach (SpellingMistakeRecord record in records)
            {
                // Entries from the file without a word or a correct option cannot form a drill, so
                // they are skipped. Duplicate words keep the last entry.
                if (record is not null &&
                    !string.IsNullOrWhiteSpace(record.Word) &&
                    !string.IsNullOrWhiteSpace(record.CorrectOption))
                {
                    _records[record.Word.Trim()] = record;
                }
            }
        }
        catch (JsonException)
        {
            // A damaged cache should not block study. It is copied aside, then the store starts
            // clean and the next successful mistake writes a fresh ledger.
            _records = new Dictionary<string, SpellingMistakeRecord>(StringComparer.OrdinalIgnoreCase);
            try
            {
                File.Copy(_path, _path + "." + Guid.NewGuid().ToString("N")[..8] + ".bad", false);
                _loaded = true;
            }
            catch (Exception copyEx) when (copyEx is IOException or UnauthorizedAccessException)
            {
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _records = new Dictionary<string, SpellingMistakeRecord>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void PersistLocked()
    {
        if (!_loaded) return;
        try
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // The random suffix keeps separate writers from sharing one temp file. The move then
            // replaces the ledger in one step, so readers see either the old file or the new one,
            // never a half-written file.
            string tempPath = _path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_records.Values.ToArray(), JsonOptions));
            File.Move(tempPath, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing a cache write must never interrupt learning.
        }
    }
}
