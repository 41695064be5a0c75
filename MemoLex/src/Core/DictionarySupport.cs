/*
 * Loads a word list from two files in one directory: a tab-separated index of word, byte offset
 * and length, and a data file whose slices are JSON entries. LocalDictionary reads the index once
 * in LoadAsync. That pass builds a case-insensitive offset map, a sorted key array and frequency
 * ranks taken from each entry's bnc and frq values. After that it serves lookups, prefix
 * suggestions, spelling corrections and a mnemonic-link filter from that state. LoadAsync must
 * finish first: until then _data is null, Lookup returns null and every query returns empty or
 * false. DictionaryEntry is the deserialized entry and turns its translation into grouped display
 * lines.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MemoLex.Core;

/// <summary>
/// One stored entry as read by JsonSerializer, plus helpers that regroup its translation into one
/// display line per part-of-speech label.
/// </summary>
public sealed class DictionaryEntry
{
    private const string PartOfSpeech = @"(?:adj|adv|prep|pron|conj|interj|int|n|v|vt|vi|aux|art|det|num|part|ptcp|contr|a|ad|s|abbr|pref|suf|comb|vbl|phr|un|na|pl|pp)\.";

    /// <summary>
    /// Lowercase property names let default System.Text.Json binding, which is case-sensitive,
    /// match the keys in the stored JSON exactly.
    /// </summary>
    public string word { get; set; } = "";
    public string phonetic { get; set; } = "";
    public string definition { get; set; } = "";
    public string pos { get; set; } = "";
    public string collins { get; set; } = "";
    public string oxford { get; set; } = "";
    public string tag { get; set; } = "";
    public string bnc { get; set; } = "";
    public string frq { get; set; } = "";
    public string exchange { get; set; } = "";
    public string source { get; set; } = "";
    /// <summary>
    /// When the JSON carries this value it replaces the flag bits that LexicalFlags would otherwise
    /// compute from definition.
    /// </summary>
    public byte? lexical_flags { get; set; }

    /// <summary>
    /// Bit 4 means definition is non-empty. Bit 1 means some line starts with a lowercase "a" or
    /// "s" followed by a period or whitespace. Bit 2 means archaic, obsolete or dialectal appears
    /// as a whole word, in any case. For example "a. happy\nn. joy" gives 4|1 = 5. The regexes run
    /// again on every read when lexical_flags is absent.
    /// </summary>
    [JsonIgnore]
    internal byte LexicalFlags => lexical_flags
        ?? (byte)((definition.Length > 0 ? 4 : 0) | (Regex.IsMatch(definition, @"(?:^|\n)[as](?:\.|\s)") ? 1 : 0) | (Regex.IsMatch(definition, @"\b(?:archaic|obsolete|dialectal)\b", RegexOptions.IgnoreCase) ? 2 : 0));
    [JsonIgnore]
    internal bool HasEnglishDefinition => (LexicalFlags & 4) != 0;
    [JsonIgnore]
    internal bool HasAdjectiveDefinition => (LexicalFlags & 1) != 0;
    [JsonIgnore]
    internal bool HasHistoricalDefinition => (LexicalFlags & 2) != 0;

    private string _translation = "";
    /// <summary>
    /// The setter also runs during deserialization, so every stored translation holds full-width
    /// semicolons, and a null value becomes "".
    /// </summary>
    public string translation
    {
        get => _translation;
        set => _translation = NormalizeMeaning(value);
    }

    internal static string NormalizeMeaning(string? value) =>
        value?.Replace(';', '；') ?? "";
    /// <summary>
    /// Multi-word entries are first passed through RelatedPhrases.CorrectMeaning; single words are
    /// formatted as stored.
    /// </summary>
    internal string DisplayMeaning => FormatDisplayMeaning(
        word.Contains(' ') ? RelatedPhrases.CorrectMeaning(word, translation) : translation);
    /// <summary>
    /// Anchored at the start, it matches one label with its period, optionally followed by more
    /// labels joined by slash, ampersand, comma or whitespace, as in "vt. &amp; vi.". The trailing
    /// lookahead rejects a label glued to a letter, so "a.m. morning" is not read as the label
    /// "a.".
    /// </summary>
    private static readonly Regex ListPartOfSpeech = new(
        @"^(?:adj|adv|prep|pron|conj|interj|int|n|v|vt|vi|aux|art|det|num|part|ptcp|contr|a|ad|s|abbr|pref|suf|comb|vbl|phr|un|na|pl|pp)\.(?:(?:\s*[/&,]\s*|\s+)(?:adj|adv|prep|pron|conj|interj|int|n|v|vt|vi|aux|art|det|num|part|ptcp|contr|a|ad|s|abbr|pref|suf|comb|vbl|phr|un|na|pl|pp)\.)*(?![a-z])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The appended period lets a bare label such as "adj" match; "adjective." fails because no
    /// label is followed by its period there.
    /// </summary>
    internal static bool IsPartOfSpeechLabel(string word) => ListPartOfSpeech.IsMatch(word + ".");
    /// <summary>
    /// With no leading label the match is empty and has length 0, so Pos is "" and the whole line
    /// becomes Definition.
    /// </summary>
    internal static (string Pos, string Definition) SplitDisplaySense(string line)
    {
        var match = ListPartOfSpeech.Match(line);
        return (match.Value, line[match.Length..].TrimStart());
    }
    /// <summary>
    /// Literal backslash escapes become real newlines, then the text splits on newlines and both
    /// semicolons. A piece with a leading label changes the current label; a piece without one
    /// inherits it. Pieces under the same label are joined with '；'; a new label starts a new line.
    /// Example: "n. apple；fruit\nv. eat" splits into "n. apple", "fruit" and "v. eat", which gives
    /// "n. apple；fruit" on one line and "v. eat" on the next. Leading pieces with no label at all
    /// match the null starting label and are written without a prefix.
    /// </summary>
    internal static string FormatDisplayMeaning(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";
        var parts = value
            .Replace("\\r\\n", "\n")
            .Replace("\\r", "\n")
            .Replace("\\n", "\n")
            .Split(['\r', '\n', ';', '；'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var builder = new StringBuilder();
        string? currentPartOfSpeech = null;
        string? lastSharedPartOfSpeech = null;
        foreach (var line in parts)
        {
            var match = ListPartOfSpeech.Match(line);
            if (match.Success)
                currentPartOfSpeech = MeaningWhitespace.Replace(match.Value, " ");
            // match.Length is 0 when no label was found, so the whole piece is the gloss.
            var gloss = line[match.Length..];
            // Periods used as separators inside a gloss are dropped (or become a space
            // between two words); abbreviations that read as part of the meaning are preserved.
            gloss = GlossPeriods.Replace(gloss, match =>
            {
                if (match.Groups["keep"].Success) return match.Value;
                // Two or more periods mark an elision; keep it as an ellipsis
                // instead of dropping it.
                if (match.Groups["ellipsis"].Success) return "…";
                // Only periods between a letter or digit on each side that the keep group did not
                // protect become a space. For example "苹果.水果" becomes "苹果 水果", while a trailing
                // period as in "happy." is removed.
                var before = match.Index - 1;
                var after = match.Index + match.Length;
                return before >= 0 && after < gloss.Length &&
                    char.IsLetterOrDigit(gloss[before]) && char.IsLetterOrDigit(gloss[after])
                    ? " " : "";
            });
            // Whitespace runs collapse to one space, repeated half- or full-width colons keep only
            // the first, and separator characters are trimmed from both ends.
            var text = DuplicateColons.Replace(MeaningWhitespace.Replace(gloss, " "), "$1")
                .Trim(StraySeparators);
            // A label-only piece such as "n." is dropped here but has already set
            // currentPartOfSpeech, so "n.;apple" formats as "n. apple".
            if (text.Length == 0)
                continue;
            // Adding 0xFEE0 maps an ASCII punctuation character to its full-width form, for
            // example ',' (0x2C) becomes '，' (0xFF0C).
            if (ChineseReverseSearch.ContainsChinese(text))
            {
                // ASCII punctuation becomes full-width, while apostrophes inside
                // alphanumeric words are kept.
                text = ChineseGlossPunctuation.Replace(text, static match => ((char)(match.Value[0] + 0xFEE0)).ToString());
                // Spaces around full-width comma, colon, semicolon, exclamation, question mark and
                // enumeration comma are removed.
                text = ChinesePunctuationSpacing.Replace(text, "$1");
            }
            // Labels compare case-insensitively, so "N." and "n." share a line.
            if (string.Equals(currentPartOfSpeech, lastSharedPartOfSpeech, StringComparison.OrdinalIgnoreCase))
            {
                if (builder.Length > 0)
                    builder.Append('；');
            }
            else
            {
                if (builder.Length > 0) builder.Append('\n');
                builder.Append(currentPartOfSpeech).Append(' ');
                lastSharedPartOfSpeech = currentPartOfSpeech;
            }
            builder.Append(text);
        }
        return builder.ToString();
    }
    private static readonly Regex MeaningWhitespace = new(@"\s+");
    /// <summary>
    /// The final alternative is every other period, half-width, full-width or ideographic, which
    /// the replacer drops or turns into a space.
    /// </summary>
    private static readonly Regex GlossPeriods = new(
        // 1) An ellipsis — two or more periods or full stops — kept as itself
        //    rather than a sentence stop.
        @"(?<ellipsis>\.{2,}|．{2,})" +
              // 2) Periods that read as part of the entry, not a sentence stop: a Latin
              // abbreviation such as i.e. or e.g., a decimal point, or a common
              // abbreviation such as etc. or sb.
              @"|(?<keep>(?<=[a-z])\.(?=[a-z])|(?<=\d)[.．](?=\d)|(?<=[a-z]\.[a-z])\.|\b(?:etc|vs|cf|sb|sth|no|mr|mrs|ms|dr|sr|jr)\.(?![a-z]))|[.．。]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex DuplicateColons = new(@"([：:])(?:\s*[：:])+", RegexOptions.CultureInvariant);
    /// <summary>
    /// A quote mark converts only when it is not between alphanumerics, so the apostrophe in
    /// "don't" stays ASCII.
    /// </summary>
    private static readonly Regex ChineseGlossPunctuation = new(
        @"[,:!?()\[\]{}/<>""]|(?<![a-z0-9])'|'(?![a-z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ChinesePunctuationSpacing =
        new(@"\s*([，：；！？、])\s*", RegexOptions.CultureInvariant);
    /// <summary>
    /// Used only with Trim, so these characters are removed at the ends of a gloss but kept inside
    /// it.
    /// </summary>
    private static readonly char[] StraySeparators = [' ', '\t', '：', ':', '，', ',', '、'];
}

/// <summary>
/// Holds one open FileStream over the data file, shared by every lookup and serialized through
/// _gate; Dispose releases it.
/// </summary>
public sealed class LocalDictionary(string? directory = null) : IDisposable
{
    /// <summary>
    /// With no directory given, files are read from the data folder under
    /// ApplicationPaths.RuntimeDirectory.
    /// </summary>
    readonly string _directory = directory ?? Path.Combine(ApplicationPaths.RuntimeDirectory, "data");
    /// <summary>
    /// Case-insensitive, and filled with TryAdd, so the first index row for a word wins and later
    /// duplicates are ignored.
    /// </summary>
    readonly Dictionary<string, (long Offset, int Length)> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only words whose entry has a positive bnc or frq value get a rank; lookups elsewhere treat a
    /// missing rank as int.MaxValue.
    /// </summary>
    readonly Dictionary<string, int> _frequencyRanks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sorted with the same comparer that Suggest passes to Array.BinarySearch; a different
    /// ordering would break the search.
    /// </summary>
    string[] _keys = [];
    /// <summary>
    /// Holds every parsed index row, duplicates included, so a row id is its position among the
    /// rows that parsed.
    /// </summary>
    readonly List<string> _sourceWords = [];
    /// <summary>
    /// Assigned only at the end of LoadAsync, so a non-null value also means keys and ranks are
    /// ready.
    /// </summary>
    FileStream? _data;
    /// <summary>
    /// Setting Position and reading must happen as one step on the shared stream, or concurrent
    /// lookups would read each other's bytes.
    /// </summary>
    readonly object _gate = new();

    // --- Mnemonic chip filter -----------------------------------------------

    // Affix-formation notation that must NOT be turned into a dictionary chip:
    // a quoted letter spelling (“前缀「em-」”) or a deliberate reading as English
    // (“谐音「in」” / “近似「lie」”). Matched against the
    // preceding/following text only — the word itself is rejected by the Lookup check.
    // The keyword may carry leftover spaces from a markup-stripped word boundary
    // (“改为 「a」” is the same notation as “改为「a」”), so allow them on both sides.
    static readonly Regex MnemonicAffixBefore = new(
        @"(?:前缀|后缀|词根|词缀|字母组合|字母|谐音|近似|读作|读音|拼音|拆分|拆成|拆作)\s*[「『""'“‘（(]?\s*$",
        RegexOptions.CultureInvariant);
    static readonly Regex MnemonicAffixAfter =
        new(@"^\s*[」』""'”’）)]?\s*(?:字母|词根|前缀|后缀|词缀)",
            RegexOptions.CultureInvariant);
    // Reading edits of the word that are dictionary-term notation rather than a link:
    // “改为「since」”, “换成「ine」”, “去掉「e」”. The guard applies only to
    // short tokens of up to four letters.
    static readonly Regex MnemonicEditBefore = new(
        @"(?:改为|改成|换成|换作|变为|变成|去掉|减去|加上|[改换变去加])\s*[「『""'“‘（(]?\s*$",
        RegexOptions.CultureInvariant);
    static readonly Regex MnemonicEditAfter =
        new(@"^\s*[」』""'”’）)]?\s*(?:改为|改成|换成|换作|变为|变成|[改换变])",
            RegexOptions.CultureInvariant);

    /// <summary>
    /// Cheap text checks run before the Lookup that reads the data file. The token needs at least
    /// three characters, must differ from the current word and must not touch a hyphen. The affix
    /// and, for tokens of four characters or fewer, the edit patterns must not match nearby. Its
    /// translation must not start with abbr., pref., suf. or comb. It then qualifies through any
    /// frequency signal: a tag, oxford "1", a positive collins value, or bnc or frq in 1..35000.
    /// For example bnc "12000" qualifies; bnc "40000" alone does not.
    /// </summary>
    public bool IsMnemonicLinkableWord(string? token, string? currentWord, string prevText, string nextText)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;
        var word = token.Trim();
        if (word.Length < 3)
            return false;
        if (!string.IsNullOrEmpty(currentWord) &&
            word.Equals(currentWord.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        if (prevText.TrimEnd().EndsWith('-') || nextText.TrimStart().StartsWith('-'))
            return false;
        if (MnemonicAffixBefore.IsMatch(prevText) || MnemonicAffixAfter.IsMatch(nextText))
            return false;
        if (word.Length <= 4 && (MnemonicEditBefore.IsMatch(prevText) || MnemonicEditAfter.IsMatch(nextText)))
            return false;
        var entry = Lookup(word);
        if (entry is null || string.IsNullOrWhiteSpace(entry.translation))
            return false;
        var definition = entry.translation.TrimStart();
        if (definition.StartsWith("abbr.", StringComparison.OrdinalIgnoreCase) ||
            definition.StartsWith("pref.", StringComparison.OrdinalIgnoreCase) ||
            definition.StartsWith("suf.", StringComparison.OrdinalIgnoreCase) ||
            definition.StartsWith("comb.", StringComparison.OrdinalIgnoreCase))
            return false;
        // Qualify against any standard frequency list across dictionaries.
        if (!string.IsNullOrWhiteSpace(entry.tag))
            return true;
        if (entry.oxford == "1")
            return true;
        if (int.TryParse(entry.collins, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) && count > 0)
            return true;
        if (int.TryParse(entry.bnc, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rank) && rank is > 0 and <= 35000)
            return true;
        if (int.TryParse(entry.frq, NumberStyles.Integer, CultureInfo.InvariantCulture, out var contemporary) && contemporary is > 0 and <= 35000)
            return true;
        return false;
    }

    /// <summary>
    /// Each token's neighbours' Text serves as the before and after context. The HashSet collapses
    /// repeats that differ only in case, keeping the first spelling seen.
    /// </summary>
    public string[] ExtractMnemonicLinkableWords(string text, string? currentWord)
    {
        if (string.IsNullOrWhiteSpace(text))
            return [];
        var parts = ExampleText.Tokenize(text);
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            if (part.LookupWord is null)
                continue;
            var prev = i > 0 ? parts[i - 1].Text : "";
            var next = i + 1 < parts.Count ? parts[i + 1].Text : "";
            if (IsMnemonicLinkableWord(part.LookupWord, currentWord, prev, next))
                result.Add(part.LookupWord);
        }
        return result.ToArray();
    }

    public int Count => _entries.Count;

    /// <summary>
    /// Runs on the thread pool and returns at once if already loaded. One sequential pass over the
    /// index fills _sourceWords and _entries. For each new, in-range row it reads the entry bytes
    /// to extract a frequency rank.
    /// </summary>
    public Task LoadAsync() => Task.Run(() =>
    {
        if (_data is not null) return;
        var dataPath = Path.Combine(_directory, "dictionary.data");
        using (var scan = new FileStream(dataPath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 65_536, FileOptions.SequentialScan))
        {
            var dataLength = scan.Length;
            // One buffer is reused for every entry and only grows, to the longest entry length
            // seen.
            var buffer = new byte[1024];
            foreach (var line in File.ReadLines(Path.Combine(_directory, "dictionary.index.tsv")))
            {
                var fields = line.Split('\t');
                if (fields.Length != 3 ||
                    !long.TryParse(fields[1], CultureInfo.InvariantCulture, out var offset) ||
                    !int.TryParse(fields[2], CultureInfo.InvariantCulture, out var length))
                    continue;
                var word = fields[0];
                _sourceWords.Add(word);
                // Duplicate words and rows whose range falls outside the data file get no rank
                // read.
                if (!_entries.TryAdd(word, (offset, length)) ||
                    offset < 0 || length <= 0 || offset > dataLength - length)
                    continue;
                if (buffer.Length < length)
                    Array.Resize(ref buffer, length);
                // Seeking is skipped when the entry starts where the previous read ended, which
                // keeps the pass sequential for an index written in file order.
                if (scan.Position != offset)
                    scan.Position = offset;
                var entry = buffer.AsSpan(0, length);
                scan.ReadExactly(entry);
                var rank = ReadFrequencyRank(entry);
                if (rank != int.MaxValue)
                    _frequencyRanks.Add(word, rank);
            }
            // Keys are sorted only after all rows are read.
            _keys = _entries.Keys.Order(StringComparer.OrdinalIgnoreCase).ToArray();
            // A second, random-access stream is opened last; assigning _data is what makes Lookup
            // start working.
            _data = new FileStream(dataPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    });

    /// <summary>
    /// The word is trimmed and matched case-insensitively. Its bytes are read under the lock and
    /// deserialized into a new entry on each call.
    /// </summary>
    public DictionaryEntry? Lookup(string word)
    {
        if (_data is null || !_entries.TryGetValue(word.Trim(), out var location))
            return null;
        lock (_gate)
        {
            var bytes = new byte[location.Length];
            _data.Position = location.Offset;
            _data.ReadExactly(bytes);
            return JsonSerializer.Deserialize<DictionaryEntry>(bytes);
        }
    }

    // Enumeration over the shipped lexicon by stable 0-based row index, for the
    // reverse-search source view. Valid only after LoadAsync.
    internal int SourceRowCount => _sourceWords.Count;
    /// <summary>
    /// Throws for an id outside 0..SourceRowCount-1.
    /// </summary>
    internal string SourceWord(int id) => _sourceWords[id];
    internal string IndexPath => Path.Combine(_directory, "dictionary.index.tsv");
    /// <summary>
    /// The uint casts reject negative and too-large ids in one comparison; for example -1 becomes
    /// 4294967295.
    /// </summary>
    internal DictionaryEntry? LookupBySourceId(int id) =>
        (uint)id < (uint)_sourceWords.Count ? Lookup(_sourceWords[id]) : null;

    /// <summary>
    /// Unranked or unknown words return int.MaxValue, so they sort after every ranked word.
    /// </summary>
    public int FrequencyRank(string word) =>
        _frequencyRanks.GetValueOrDefault(word.Trim(), int.MaxValue);

    /// <summary>
    /// A bounded edit-distance scan of the local index.
    /// </summary>
    public IReadOnlyList<string> SuggestSpellingCorrections(string query, int limit = 5)
    {
        // Only queries of 3 to 30 characters made of a-z, apostrophe or hyphen are tried, after
        // lowercasing.
        query = query.Trim().ToLowerInvariant();
        if (limit <= 0 || query.Length is < 3 or > 30 || _keys.Length == 0)
            return [];
        foreach (var character in query)
        {
            if (character is (< 'a' or > 'z') and not '\'' and not '-')
                return [];
        }
        // Three- and four-letter queries allow one edit; longer ones allow two.
        var maxDistance = query.Length <= 4 ? 1 : 2;
        // A key is tried only if its first or second letter equals the query's first or second
        // letter. This still admits a swap of the first two letters, as in "hte" for "the".
        var first = query[0];
        var second = query[1];
        var candidates = new List<(string Word, int Distance, int Rank)>(64);
        foreach (var key in _keys)
        {
            var lengthDelta = key.Length - query.Length;
            // The length check also keeps key[1] in range.
            if (lengthDelta < -maxDistance || lengthDelta > maxDistance || key.Length < 2)
                continue;
            var keyFirst = char.ToLowerInvariant(key[0]);
            var keySecond = char.ToLowerInvariant(key[1]);
            if (keyFirst != first && keyFirst != second && keySecond != first && keySecond != second)
                continue;
            var isSpellingKey = true;
            foreach (var character in key)
            {
                if (character is (< 'a' or > 'z') and (< 'A' or > 'Z') and not '\'' and not '-')
                {
                    isSpellingKey = false;
                    break;
                }
            }
            if (!isSpellingKey)
                continue;
            var distance = BoundedDamerauLevenshtein(query, key, maxDistance);
            // Distance 0 is an exact match after case folding and is not offered as a correction.
            if (distance > 0 && distance <= maxDistance)
                candidates.Add((key, distance, _frequencyRanks.GetValueOrDefault(key, int.MaxValue)));
        }
        if (candidates.Count == 0)
            return [];
        // Results order by distance, then ranked words before unranked, then rank, then closeness
        // in length, then alphabetically.
        return candidates
            .OrderBy(item => item.Distance)
            .ThenBy(item => item.Rank == int.MaxValue ? 1 : 0)
            .ThenBy(item => item.Rank)
            .ThenBy(item => Math.Abs(item.Word.Length - query.Length))
            .ThenBy(item => item.Word, StringComparer.OrdinalIgnoreCase)
            .Select(item => item.Word)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToArray();
    }

    /// <summary>
    /// Optimal-string-alignment distance, which counts an adjacent swap as one edit. It keeps three
    /// rows: before is row-2, previous is row-1, current is this row. source must already be
    /// lowercase; only target characters are lowered. It returns maxDistance+1 as soon as a whole
    /// row exceeds the bound. Example "hte" to "the": at row 2, 't' and 'h' swap, giving
    /// before[0]+1 = 1, and the matching 'e' keeps it at 1.
    /// </summary>
    static int BoundedDamerauLevenshtein(string source, string target, int maxDistance)
    {
        var rows = source.Length;
        var columns = target.Length;
        if (Math.Abs(rows - columns) > maxDistance)
            return maxDistance + 1;
        // Callers limit the query to 30 characters and the key to within two of it, so each stack
        // span holds at most 33 ints.
        Span<int> before = stackalloc int[columns + 1];
        Span<int> previous = stackalloc int[columns + 1];
        Span<int> current = stackalloc int[columns + 1];
        for (var column = 0; column <= columns; column++)
            previous[column] = column;
        for (var row = 1; row <= rows; row++)
        {
            current[0] = row;
            var rowMinimum = current[0];
            var sourceCharacter = source[row - 1];
            var sourcePrevious = row > 1 ? source[row - 2] : '\0';
            for (var column = 1; column <= columns; column++)
            {
                var targetChar = char.ToLowerInvariant(target[column - 1]);
                var cost = sourceCharacter == targetChar ? 0 : 1;
                var distance = Math.Min(Math.Min(previous[column] + 1, current[column - 1] + 1), previous[column - 1] + cost);
                if (row > 1 && column > 1 && sourceCharacter == char.ToLowerInvariant(target[column - 2])
                    && sourcePrevious == targetChar)
                    distance = Math.Min(distance, before[column - 2] + 1);
                current[column] = distance;
                rowMinimum = Math.Min(rowMinimum, distance);
            }
            if (rowMinimum > maxDistance)
                return maxDistance + 1;
            previous.CopyTo(before);
            current.CopyTo(previous);
        }
        return previous[columns];
    }

    /// <summary>
    /// Case-insensitive binary search; a negative result's complement is the insertion point, the
    /// first key not before prefix. Keys sharing the prefix follow it consecutively. For example,
    /// for "app" the scan walks forward from that point while keys start with "app".
    /// </summary>
    public IReadOnlyList<string> Suggest(string prefix, int count = 20)
    {
        prefix = prefix.Trim();
        if (prefix.Length == 0 || count <= 0 || _keys.Length == 0)
            return [];

        var index = Array.BinarySearch(_keys, prefix, StringComparer.OrdinalIgnoreCase);
        if (index < 0) index = ~index;
        var last = index;
        while (last < _keys.Length && _keys[last].StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) last++;

        // Exact matches first, then plain spellings, then common words by frequency rank.
        return _keys.Skip(index).Take(last - index)
            .OrderBy(word => word.Length != prefix.Length)
            .ThenBy(word => word.Any(character =>
                !char.IsLetterOrDigit(character) && character is not ('\'' or '-' or '’')))
            .ThenBy(word => _frequencyRanks.GetValueOrDefault(word, int.MaxValue))
            .Take(count)
            .ToArray();
    }
    // Single forward pass over the entry's JSON bytes; malformed JSON keeps the
    // best rank read so far.
    static int ReadFrequencyRank(ReadOnlySpan<byte> entry)
    {
        // Only properties of the root object (depth 1) named bnc or frq count. Each may be a
        // numeric string or a number, and the smallest positive one wins. For example
        // {"bnc":"5000","frq":1200} gives 1200. No usable value leaves int.MaxValue.
        var rank = int.MaxValue;
        try
        {
            var reader = new Utf8JsonReader(entry);
            while (reader.Read())
            {
                if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != 1)
                    continue;
                var standardRank = reader.ValueTextEquals("bnc"u8) || reader.ValueTextEquals("frq"u8);
                if (!reader.Read())
                    break;
                if (standardRank)
                {
                    var value = 0;
                    if (reader.TokenType == JsonTokenType.String &&
                        int.TryParse(reader.ValueSpan, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ||
                        reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out value))
                    {
                        if (value > 0)
                            rank = Math.Min(rank, value);
                    }
                }
                // Skip jumps past an object or array value, so nested properties are never
                // visited.
                reader.Skip();
            }
        }
        catch (JsonException) { }
        return rank;
    }

    /// <summary>
    /// Only the lookup stream is held here; the scanning stream in LoadAsync is closed by its using
    /// block.
    /// </summary>
    public void Dispose() => _data?.Dispose();
}
