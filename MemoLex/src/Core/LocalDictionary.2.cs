/*
 * Finds words related to a query word from local data: synonyms and derivatives from per-word JSON
 * records, spelling neighbours found by edit distance over a ranked word list, and phrases from
 * RelatedPhrases. LoadAsync reads a tab-separated index mapping each word to a byte offset and
 * length, opens the record file, and then loads the spelling list; until it finishes, reads return
 * nothing and the neighbour scan sees an empty list. LookupAsync reads the query's record, scans
 * the spelling list, checks candidates and listed words against LocalDictionary for a meaning to
 * show, and packs the four lists into WordRelations. All record reads share one file stream under
 * a lock, and Dispose closes it.
 */
using System.Buffers;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MemoLex.Core;

public sealed record RelatedWord(string Word, string Meaning)
{
    /// <summary>
    /// Each non-empty line of Meaning, trimmed, becomes one sense, split into part of speech and
    /// definition by the same rule the dictionary uses for display.
    /// </summary>
    public IEnumerable<RelatedSense> Senses => Meaning.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(line =>
        {
            var (pos, definition) = DictionaryEntry.SplitDisplaySense(line);
            return new RelatedSense(pos, definition);
        });
}

/// <summary>
/// Filled by LookupAsync: Similar holds at most 8 entries, while Synonyms and Derivatives each hold
/// at most 12.
/// </summary>
public sealed record WordRelations(
    IReadOnlyList<RelatedWord> Synonyms,
    IReadOnlyList<RelatedWord> Similar,
    IReadOnlyList<RelatedWord> Derivatives,
    IReadOnlyList<RelatedWord> Phrases);

/// <summary>Synonyms, spelling neighbours, derivatives, and phrases around a word.</summary>
public sealed class RelatedWords : IDisposable
{
    /// <summary>
    /// Matches translations that open with an abbreviation or affix marker, or with an archaic or
    /// dialect label, optionally after a bracketed tag, a part-of-speech abbreviation and an
    /// opening bracket.
    /// </summary>
    private static readonly Regex NonstandardSpelling = new(
        @"^\s*(?:abbr|pref|suf|comb|contr)\.|^(?:\[[^\]]*\]\s*)?(?:[a-z]+\.\s*)?(?:\[\s*)?(?:古英语|古义|古语|古用法|方言|古(?:\s|\]))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Built on first use, which is the first derivative list shown, so lookups that never format
    /// derivatives never read the resource.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> DerivativeParts = new(LoadDerivativeParts);
    /// <summary>
    /// Property names are lower case so they match the JSON keys under the serializer's default
    /// case-sensitive matching.
    /// </summary>
    private sealed class Record
    {
        public string[] synonyms { get; set; } = [];
        public string[] derivatives { get; set; } = [];
        public string gloss { get; set; } = "";
    }

    private LocalDictionary _dictionary;
    private readonly string _directory;
    private readonly RelatedPhrases _phrases;
    /// <summary>
    /// Word to byte span in the record file, matched case-insensitively; on duplicate index lines
    /// the first one wins.
    /// </summary>
    private readonly Dictionary<string, (long Offset, int Length)> _index = new(StringComparer.OrdinalIgnoreCase);
    private (string Word, int Rank)[] _spellings = [];
    /// <summary>
    /// Guards the shared stream, whose Position and read must happen together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null until LoadAsync finds both files, which is also what Available reports.
    /// </summary>
    private FileStream? _data;

    public RelatedWords(LocalDictionary dictionary, string? directory = null)
    {
        _dictionary = dictionary;
        _directory = directory ?? Path.Combine(ApplicationPaths.RuntimeDirectory, "data");
        _phrases = new(_dictionary);
    }

    public bool Available => _data is not null;

    public Task LoadAsync() => Task.Run(() =>
    {
        var indexPath = Path.Combine(_directory, "related.index.tsv");
        var dataPath = Path.Combine(_directory, "related.data");
        // With either file missing, nothing is loaded, including the spelling list, and Available
        // stays false.
        if (!File.Exists(indexPath) || !File.Exists(dataPath))
        {
            return;
        }

        foreach (var line in File.ReadLines(indexPath))
        {
            var fields = line.Split('\t');
            // Lines without exactly three fields or with unparsable numbers are skipped.
            if (fields.Length == 3 && long.TryParse(fields[1], out var offset) && int.TryParse(fields[2], out var length))
            {
                _index.TryAdd(fields[0], (offset, length));
            }
        }
        // Opened only after the index is complete, since Read treats a non-null stream as meaning
        // the index is ready.
        _data = File.Open(dataPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var spellingPath = Path.Combine(_directory, "similar-words.tsv");
        var spellings = new List<(string Word, int Rank)>();
        if (File.Exists(spellingPath))
        {
            foreach (var line in File.ReadLines(spellingPath))
            {
                var fields = line.Split('\t');
                if (fields.Length == 2 && int.TryParse(fields[1], out var rank))
                {
                    spellings.Add((fields[0], rank));
                }
            }
        }
        // Published whole once read, so a lookup sees either no list or all of it.
        _spellings = spellings.ToArray();
    });

    private Record? Read(string word)
    {
        if (_data is null || !_index.TryGetValue(word, out var span))
        {
            return null;
        }
        // Seeking and reading must not interleave between threads, or one lookup could read bytes
        // at another's offset.
        lock (_gate)
        {
            var buffer = new byte[span.Length];
            _data.Position = span.Offset;
            _data.ReadExactly(buffer);
            return JsonSerializer.Deserialize<Record>(buffer);
        }
    }

    private static Dictionary<string, string> LoadDerivativeParts()
    {
        var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing resource yields an empty map, so derivatives simply get no extra part of
        // speech.
        using var stream = typeof(RelatedWords).Assembly.GetManifestResourceStream("MemoLex.DerivativeParts.tsv");
        if (stream is null)
        {
            return parts;
        }

        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            var tab = line.IndexOf('\t');
            // Requires a non-empty word before the first tab and a non-empty value after it; any
            // further tabs stay in the value.
            if (tab > 0 && tab < line.Length - 1)
            {
                parts.TryAdd(line[..tab], line[(tab + 1)..]);
            }
        }
        return parts;
    }

    internal IReadOnlyList<string> SynonymSpellings(string word)
    {
        // Errors from reading or parsing a record, or from a disposed stream, give an empty list
        // here, while LookupAsync lets the same errors fault its task.
        try
        {
            return Read(word)?.synonyms ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or ObjectDisposedException)
        {
            return [];
        }
    }

    public Task<WordRelations> LookupAsync(string word, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        var record = Read(word);

        var close = new List<(string Spelling, int Distance, int Rank)>();
        var compact = word.ToLowerInvariant();
        // The neighbour scan runs only for words of 3 to 24 ASCII letters; other input gets no
        // similar words.
        if (word.Length is >= 3 and <= 24 && word.All(char.IsAsciiLetter))
        {
            foreach (var (spelling, spellingRank) in _spellings)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Skips the word itself and, cheaply, any spelling whose length differs by more
                // than two.
                if (spelling.Equals(word, StringComparison.OrdinalIgnoreCase) || Math.Abs(spelling.Length - word.Length) > 2)
                {
                    continue;
                }
                // The lowercased query is compared with the spelling as stored.
                var distance = SpellingDistance(compact, spelling, 2);
                // Short words reach many entries at distance 2, so those neighbours are kept only
                // when their rank is 15,000 or lower.
                if (distance == 2 && word.Length <= 5 && spellingRank > 15_000)
                {
                    continue;
                }
                if (distance <= 2)
                {
                    close.Add((spelling, distance, spellingRank));
                }
            }
        }
        var entries = new List<RelatedWord>(8);
        // Closest first, then lower rank, then alphabetical, so a query of "form" would list
        // "from" (distance 1 by transposition) ahead of any distance-2 spelling.
        foreach (var candidate in close.OrderBy(value => value.Distance).ThenBy(value => value.Rank).ThenBy(value => value.Spelling, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = _dictionary.Lookup(candidate.Spelling);
            // Historical spellings/forms and sense-only domain-label words are not standard variants.
            if (entry is null || entry.HasHistoricalDefinition || NonstandardSpelling.IsMatch(entry.translation) ||
                !entry.translation.Any(static c => c is >= '\u3400' and <= '\u9FFF'))
                continue;
            var meaning = entry.DisplayMeaning;
            if (meaning.Length == 0)
                continue;
            // Uses the dictionary's own spelling of the word, not the list's.
            entries.Add(new(entry.word, meaning));
            if (entries.Count == 8)
                break;
        }
        return new WordRelations(ForDisplay(record?.synonyms ?? []), entries, ForDisplay(record?.derivatives ?? [], true), _phrases.Lookup(word, cancellationToken));

        // Keeps words that start with an ASCII letter, are at most 100 characters of letters,
        // spaces, apostrophes, hyphens or dots, and differ from the query; duplicates are dropped
        // case-insensitively.
        IReadOnlyList<RelatedWord> ForDisplay(IEnumerable<string> words, bool supplementPartOfSpeech = false) =>
            words.Where(value =>
            {
                var length = value.Length;
                if (length == 0 || length > 100 || !char.IsAsciiLetter(value[0]) || !value.All(character => char.IsAsciiLetter(character) ||
                    character is ' ' or '\'' or '-' or '.' or '’') || value.Equals(word, StringComparison.OrdinalIgnoreCase))
                    return false;
                return true;
            }).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(value => (value, entry: _dictionary.Lookup(value))).OrderBy(value => string.IsNullOrWhiteSpace(value.entry?.translation) ? 1 : 0)
                .Take(12).Select(value =>
                {
                    var meaning = value.entry?.DisplayMeaning ?? "";
                    if (meaning.Length == 0)
                        meaning = DictionaryEntry.FormatDisplayMeaning(Read(value.value)?.gloss ?? "暂无释义");
                    // For derivatives only: if no line already has a part of speech and the table
                    // maps the word to, say, "adj.", the meaning becomes "adj. " followed by the
                    // old meaning.
                    if (supplementPartOfSpeech && meaning.Length > 0 && DerivativeParts.Value.TryGetValue(value.value, out var partOfSpeech) &&
                        !meaning.Split('\n').Any(line => DictionaryEntry.SplitDisplaySense(line).Pos.Length > 0))
                        meaning = $"{partOfSpeech} {meaning}";
                    return new RelatedWord(value.value, meaning);
                }).ToArray();
    }, cancellationToken);

    // Damerau-Levenshtein distance with an early exit above `maximum`, so the
    // full vocabulary can be scanned per request; transpositions cost one edit.
    internal static int SpellingDistance(string a, string b, int maximum)
    {
        if (Math.Abs(a.Length - b.Length) > maximum)
            return maximum + 1;
        // Three rolling rows: one holds the previous row, two the row before it for
        // transpositions, and current is being filled.
        var one = Enumerable.Range(0, b.Length + 1).ToArray();
        var two = (int[])one.Clone();
        var current = new int[b.Length + 1];
        for (var i = 1; i <= a.Length; i++)
        {
            // Cells outside the diagonal band stay above the maximum, so they never win a minimum.
            Array.Fill(current, maximum + 1);
            current[0] = i;
            var best = maximum + 1;
            for (var j = Math.Max(1, i - maximum); j <= Math.Min(b.Length, i + maximum); j++)
            {
                current[j] = Math.Min(one[j] + 1, Math.Min(current[j - 1] + 1, one[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1)));
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    current[j] = Math.Min(current[j], two[j - 2] + 1);
                best = Math.Min(best, current[j]);
            }
            // If no cell in a row is within the maximum, no later row can be, so the scan stops
            // and reports above the maximum.
            if (best > maximum)
                return maximum + 1;
            (two, one, current) = (one, current, two);
        }
        // After the last swap, one holds the final row; callers treat any value above the maximum
        // as too far.
        return one[b.Length];
    }

    /// <summary>
    /// Later reads from a disposed stream throw ObjectDisposedException, which SynonymSpellings
    /// turns into an empty list.
    /// </summary>
    public void Dispose() => _data?.Dispose();
}

/// <summary>
/// Explains likely real-word spelling mistakes without marking every word-level lexical choice as a mistake.
/// </summary>
public sealed record SpellingMistakeAnalysis(string PatternKey, string Kind, string ContextMask,
    string Question, string CorrectOption, string WrongOption, string Explanation);
