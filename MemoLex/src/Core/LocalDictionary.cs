/*
 * Loads a word dictionary kept as a data file of JSON records plus a tab-separated index of word,
 * byte offset and length, then serves lookups, prefix suggestions, spelling corrections and a
 * filter that picks linkable words out of example text. LoadAsync must run first. It fills the
 * offset map, a frequency-rank map read from each record's bnc/frq fields, and a sorted key array,
 * and only then opens the shared read stream. Until that stream exists Lookup returns null. Lookup
 * reads one record at a time under a lock because every lookup shares one stream position. The
 * suggestion methods scan the sorted keys and use frequency ranks to order their hits.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using MemoLex.Utils;

namespace MemoLex.Core;

public sealed class LocalDictionary : IDisposable
{
    private readonly string _directory;
    /// <summary>
    /// Maps each word to the byte offset and length of its JSON record in dictionary.data. Keys are
    /// case-insensitive, so when index rows differ only in case, the first row's slot is kept.
    /// </summary>
    private readonly Dictionary<string, (long offset, int length)> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the smallest positive bnc/frq value per word. Words without one are absent, and
    /// readers treat them as int.MaxValue.
    /// </summary>
    private readonly Dictionary<string, int> _frequencyRanks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// All entry keys sorted case-insensitively. Suggest depends on this order for its binary
    /// search.
    /// </summary>
    private string[] _keys = Array.Empty<string>();
    /// <summary>
    /// The word of every well-formed index row in file order, duplicates included, so a source id
    /// is the row's position among the parsed rows.
    /// </summary>
    private readonly List<string> _sourceWords = new();
    /// <summary>
    /// Stays null until LoadAsync finishes, and Lookup uses it as the loaded flag.
    /// </summary>
    private FileStream _data;
    private readonly object _gate = new();

    public LocalDictionary(string directory = null) => _directory = directory ?? System.IO.Path.Combine(ApplicationPaths.RuntimeDirectory, "data");

    /// <summary>
    /// Checks run from cheap to costly: at least three characters after trimming, not the current
    /// word, no hyphen on either side, no marker words in the neighbouring text, then a dictionary
    /// record whose translation is not an abbreviation, prefix, suffix or combining form. Finally
    /// it needs a tag, the oxford flag, a positive collins value, or a bnc/frq rank from 1 to
    /// 35000. prevText and nextText must be non-null; the extractor passes empty strings at the
    /// ends.
    /// </summary>
    public bool IsMnemonicLinkableWord(string token, string currentWord, string prevText, string nextText)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        var trimmed = token.Trim();
        if (trimmed.Length < 3) return false;
        if (!string.IsNullOrEmpty(currentWord) && trimmed.Equals(currentWord.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        // 字母说明：跨连字符的连续词段一律排除（被拆开的字母片段不是单词）
        if (prevText.TrimEnd().EndsWith('-') || nextText.TrimStart().StartsWith('-')) return false;
        // 整词是权威：句中词段构成前缀/后缀、或处于改字关系时，整词不可链接
        if (MnemonicAffixBefore.IsMatch(prevText) || MnemonicAffixAfter.IsMatch(nextText)) return false;
        // Edit markers only exclude short tokens: a four-letter token next to an edit verb is
        // rejected, while a five-letter one goes on to the dictionary check.
        if (trimmed.Length <= 4 && (MnemonicEditBefore.IsMatch(prevText) || MnemonicEditAfter.IsMatch(nextText))) return false;
        var entry = Lookup(trimmed);
        if (entry == null || string.IsNullOrWhiteSpace(entry.translation)) return false;
        // 缩写/后缀/前缀词条：本身不是值得链接的「词」（如 NO. / ABC），排除
        {
            var head = entry.translation.TrimStart();
            if (head.StartsWith("abbr.", StringComparison.OrdinalIgnoreCase) || head.StartsWith("pref.", StringComparison.OrdinalIgnoreCase) || head.StartsWith("suf.", StringComparison.OrdinalIgnoreCase) || head.StartsWith("comb.", StringComparison.OrdinalIgnoreCase)) return false;
        }
        if (!string.IsNullOrWhiteSpace(entry.tag) || entry.oxford == "1") return true;
        if (int.TryParse(entry.collins, NumberStyles.Integer, CultureInfo.InvariantCulture, out var collins) && collins > 0) return true;
        // A bnc of "12000" qualifies, while "40000", zero or unparseable text falls through to the
        // next field.
        if (int.TryParse(entry.bnc, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bnc) && bnc > 0 && bnc <= 35000) return true;
        if (int.TryParse(entry.frq, NumberStyles.Integer, CultureInfo.InvariantCulture, out var frq) && frq > 0 && frq <= 35000) return true;
        return false;
    }

    /// <summary>
    /// Tokenizes with ExampleText.Tokenize and skips tokens without a LookupWord. Neighbouring
    /// tokens' raw Text serves as context. The result has no case-insensitive duplicates, but its
    /// order comes from a HashSet.
    /// </summary>
    public string[] ExtractMnemonicLinkableWords(string text, string currentWord)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        var parts = ExampleText.Tokenize(text);
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < parts.Count; index++)
        {
            var word = parts[index].LookupWord;
            if (word == null) continue;
            var prev = index > 0 ? parts[index - 1].Text : "";
            var next = index + 1 < parts.Count ? parts[index + 1].Text : "";
            if (IsMnemonicLinkableWord(word, currentWord, prev, next)) words.Add(word);
        }
        return words.ToArray();
    }

    public int Count => _entries.Count;

    public Task LoadAsync() => Task.Run(() =>
    {
        // Once the read stream exists, a later call does nothing.
        if (_data != null) return;
        var directory = _directory;
        var dataPath = System.IO.Path.Combine(directory, "dictionary.data");
        using (var data = new FileStream(dataPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
        {
            var length = data.Length;
            var scratch = new byte[1024];
            foreach (var line in File.ReadLines(System.IO.Path.Combine(directory, "dictionary.index.tsv")))
            {
                var fields = line.Split('\t');
                // A row with other than three fields or a non-numeric offset or length is skipped
                // entirely and gets no source id.
                if (fields.Length != 3 || !long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset) || !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var recordLength)) continue;
                var word = fields[0];
                _sourceWords.Add(word);
                // The rank read is skipped for duplicate words and for slots that do not fit in
                // the file. For example, offset 990 with length 20 in a 1000-byte file fails
                // because 990 > 1000 - 20.
                if (!_entries.TryAdd(word, (offset, recordLength)) || offset < 0 || recordLength <= 0 || offset > length - recordLength) continue;
                // One scratch buffer grows to the longest record seen so far and is reused for
                // every row.
                if (scratch.Length < recordLength) Array.Resize(ref scratch, recordLength);
                // Seeking only when the position differs avoids resetting the stream when records
                // are read back to back.
                if (data.Position != offset) data.Position = offset;
                var record = scratch.AsSpan(0, recordLength);
                data.ReadExactly(record);
                var rank = ReadFrequencyRank(record);
                if (rank != int.MaxValue) _frequencyRanks.Add(word, rank);
            }
            _keys = _entries.Keys.Order(StringComparer.OrdinalIgnoreCase).ToArray();
            // A separate stream without SequentialScan serves random reads. It is assigned last,
            // so Lookup sees null until every map is built.
            _data = new FileStream(dataPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    });

    /// <summary>
    /// Trims the word and reads exactly slot.length bytes. Setting the position and reading must
    /// happen together on the shared stream, hence the lock. Each call deserializes a new
    /// DictionaryEntry.
    /// </summary>
    public DictionaryEntry Lookup(string word)
    {
        if (_data == null || !_entries.TryGetValue(word.Trim(), out var slot)) return null;
        lock (_gate)
        {
            var buffer = new byte[slot.length];
            _data.Position = slot.offset;
            _data.ReadExactly(buffer);
            return JsonSerializer.Deserialize<DictionaryEntry>(buffer);
        }
    }

    internal int SourceRowCount => _sourceWords.Count;

    internal string SourceWord(int id) => _sourceWords[id];

    internal string IndexPath => System.IO.Path.Combine(_directory, "dictionary.index.tsv");

    /// <summary>
    /// Out-of-range ids give null. The lookup goes by word, so rows with duplicate words all
    /// resolve to the first row's slot.
    /// </summary>
    internal DictionaryEntry LookupBySourceId(int id)
    {
        if (id < 0 || id >= _sourceWords.Count) return null;
        return Lookup(_sourceWords[id]);
    }

    /// <summary>
    /// Unknown words return int.MaxValue, so a lower value always means more frequent.
    /// </summary>
    public int FrequencyRank(string word) => _frequencyRanks.GetValueOrDefault(word.Trim(), int.MaxValue);

    /// <summary>
    /// The query is lowercased and must be 3 to 30 characters of a-z, apostrophe or hyphen. Words
    /// of 3 to 4 characters allow distance 1, longer ones allow 2. Candidates are first filtered by
    /// length difference, overlap in the first two letters and letters-only content, then measured.
    /// Exact matches at distance 0 are dropped.
    /// </summary>
    public IReadOnlyList<string> SuggestSpellingCorrections(string query, int limit = 5)
    {
        query = query.Trim().ToLowerInvariant();
        const int minLength = 3;
        const int maxLength = 30;
        if (limit <= 0 || query.Length < minLength || query.Length > maxLength || _keys.Length == 0 || query.Any(c => c is not (>= 'a' and <= 'z' or '\'' or '-'))) return Array.Empty<string>();
        var maxDistance = query.Length <= 4 ? 1 : 2;
        var first = query[0];
        var second = query[1];
        var results = new List<(string Word, int Distance, int Rank)>(64);
        foreach (var candidate in _keys)
        {
            var delta = candidate.Length - query.Length;
            if (delta < -maxDistance || delta > maxDistance || candidate.Length < 2) continue;
            var candidateFirst = char.ToLowerInvariant(candidate[0]);
            var candidateSecond = char.ToLowerInvariant(candidate[1]);
            // For query "teh", candidate "the" passes because both start with 't', and "eth"
            // passes because its 'e' equals the query's second letter.
            if (candidateFirst != first && candidateFirst != second && candidateSecond != first && candidateSecond != second) continue;
            var candidateIsWordQuery = true;
            for (var index = 0; index < candidate.Length; index++)
            {
                var character = candidate[index];
                if (character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '\'' or '-') continue;
                candidateIsWordQuery = false;
                break;
            }
            if (!candidateIsWordQuery) continue;
            var distance = BoundedDamerauLevenshtein(query, candidate, maxDistance);
            if (distance == 0 || distance > maxDistance) continue;
            results.Add((candidate, distance, _frequencyRanks.GetValueOrDefault(candidate, int.MaxValue)));
        }
        if (results.Count == 0) return Array.Empty<string>();
        // Hits are ordered by smaller distance, then ranked words before unranked ones, then lower
        // rank, then closer length, then alphabetically.
        return results.OrderBy(item => item.Distance).ThenBy(item => item.Rank == int.MaxValue ? 1 : 0).ThenBy(item => item.Rank).ThenBy(item => Math.Abs(item.Word.Length - query.Length)).ThenBy(item => item.Word, StringComparer.OrdinalIgnoreCase).Select(item => item.Word).Distinct(StringComparer.OrdinalIgnoreCase).Take(limit).ToArray();
    }

    /// <summary>
    /// Computes optimal-string-alignment distance, where an adjacent swap costs 1, keeping three
    /// rows. Target characters are lowercased when compared; the source is expected lowercase
    /// already. Tracing "teh" against "the": the swap of 'e' and 'h' gives 1.
    /// </summary>
    private static int BoundedDamerauLevenshtein(string source, string target, int maxDistance)
    {
        var sourceLength = source.Length;
        var targetLength = target.Length;
        if (Math.Abs(sourceLength - targetLength) > maxDistance) return maxDistance + 1;
        Span<int> twoRowsAgo = new int[targetLength + 1];
        Span<int> previous = new int[targetLength + 1];
        Span<int> current = new int[targetLength + 1];
        for (var column = 0; column <= targetLength; column++) previous[column] = column;
        for (var row = 1; row <= sourceLength; row++)
        {
            current[0] = row;
            var rowMinimum = current[0];
            var sourceCharacter = source[row - 1];
            var previousSource = row > 1 ? source[row - 2] : '\0';
            for (var column = 1; column <= targetLength; column++)
            {
                var targetCharacter = char.ToLowerInvariant(target[column - 1]);
                var substitutionCost = sourceCharacter == targetCharacter ? 0 : 1;
                var value = Math.Min(Math.Min(previous[column] + 1, current[column - 1] + 1), previous[column - 1] + substitutionCost);
                if (row > 1 && column > 1 && sourceCharacter == char.ToLowerInvariant(target[column - 2]) && previousSource == targetCharacter)
                    value = Math.Min(value, twoRowsAgo[column - 2] + 1);
                current[column] = value;
                if (value < rowMinimum) rowMinimum = value;
            }
            // When every cell of a row exceeds the bound, the method stops and returns maxDistance
            // + 1 without finishing the table.
            if (rowMinimum > maxDistance) return maxDistance + 1;
            // Rows rotate by copying: twoRowsAgo takes previous, then previous takes current. That
            // is why the result is read from previous.
            previous.CopyTo(twoRowsAgo);
            current.CopyTo(previous);
        }
        return previous[targetLength];
    }

    /// <summary>
    /// The binary search finds where the prefix would sit in the sorted keys, and the keys starting
    /// with it follow as one run. That run is ordered with exact-length matches first, then words
    /// made only of letters, digits and apostrophes or hyphens, then by frequency rank.
    /// </summary>
    public IReadOnlyList<string> Suggest(string prefix, int count = 20)
    {
        prefix = prefix.Trim();
        if (prefix.Length == 0 || count <= 0 || _keys.Length == 0) return Array.Empty<string>();
        var start = Array.BinarySearch(_keys, prefix, StringComparer.OrdinalIgnoreCase);
        // On a miss, the complement gives the insertion index, which is where the prefix run
        // begins.
        if (start < 0) start = ~start;
        var end = start;
        while (end < _keys.Length && _keys[end].StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) end++;
        return _keys.Skip(start).Take(end - start)
            .OrderBy(word => word.Length != prefix.Length)
            .ThenBy(word => word.Any(character => !char.IsLetterOrDigit(character) && character is not ('\'' or '-' or '’')))
            .ThenBy(word => _frequencyRanks.GetValueOrDefault(word, int.MaxValue)).Take(count).ToArray();
    }

    /// <summary>
    /// Walks only top-level properties of the record and takes bnc and frq as strings or numbers,
    /// keeping the smallest positive value. For example, bnc "5000" and frq 3000 give 3000.
    /// Malformed JSON keeps whatever rank was found before the error.
    /// </summary>
    private static int ReadFrequencyRank(ReadOnlySpan<byte> entry)
    {
        var rank = int.MaxValue;
        try
        {
            var reader = new Utf8JsonReader(entry);
            while (reader.Read())
            {
                if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != 1) continue;
                var isFrequency = reader.ValueTextEquals("bnc"u8) || reader.ValueTextEquals("frq"u8);
                if (!reader.Read()) break;
                if (isFrequency)
                {
                    var value = 0;
                    switch (reader.TokenType)
                    {
                        // If a string value fails to parse, neither case matches, and the rank is
                        // unchanged.
                        case JsonTokenType.String when int.TryParse(reader.ValueSpan, NumberStyles.Integer, CultureInfo.InvariantCulture, out value):
                        case JsonTokenType.Number when reader.TryGetInt32(out value):
                            if (value > 0) rank = Math.Min(rank, value);
                            break;
                    }
                }
                // Skip moves past object or array values, so nested properties are never read as
                // top-level ones.
                reader.Skip();
            }
        }
        catch (JsonException) { }
        return rank;
    }

    /// <summary>
    /// The before-patterns are anchored to the end of the preceding text and allow an optional
    /// opening quote or bracket after the marker words. The after-patterns are anchored to the
    /// start of the following text.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex MnemonicAffixBefore = new(@"(?:前缀|后缀|词根|词缀|字母组合|字母|谐音|近似|读作|读音|拼音|拆分|拆成|拆作)\s*[「『""'“‘（(]?\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex MnemonicAffixAfter = new(@"^\s*[」』""'”’）)]?\s*(?:字母|词根|前缀|后缀|词缀)", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex MnemonicEditBefore = new(@"(?:改为|改成|换成|换作|变为|变成|去掉|减去|加上|[改换变去加])\s*[「『""'“‘（(]?\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex MnemonicEditAfter = new(@"^\s*[」』""'”’）)]?\s*(?:改为|改成|换成|换作|变为|变成|[改换变])", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public void Dispose() => _data?.Dispose();
}
