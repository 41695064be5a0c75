/*
 * Finds words related to an English headword for display: similar or easily confused spellings,
 * derivatives, phrases and synonyms, each paired with its meaning from the local dictionary.
 * LoadAsync must run first. It reads a tab-separated index of byte slices into a JSON record file,
 * plus a spelling and frequency list. LookupAsync reads the word's record and scores spelling
 * neighbours on a background task, then builds synonyms from a curated bank, the record's WordNet
 * synonyms and optional Chinese reverse-search hits. Candidates pass the same dictionary checks
 * throughout (archaic or nonstandard glosses, proper names, bare inflections) and are compared by
 * part-of-speech group and by shared Chinese sense fragments. One data stream is shared by all
 * reads under a lock, and Dispose closes it.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MemoLex.Core
{
    /// <summary>
    /// A headword with its display meaning, which may span several lines, one sense per line.
    /// </summary>
    public sealed record RelatedWord(string Word, string Meaning)
    {
        /// <summary>
        /// Recomputed on every enumeration. Blank lines are dropped and each line is trimmed before
        /// SplitDisplaySense separates the label from the gloss, so a meaning with no newline
        /// yields a single sense.
        /// </summary>
        public IEnumerable<RelatedSense> Senses => Meaning.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line =>
            {
                var (pos, definition) = DictionaryEntry.SplitDisplaySense(line);
                return new RelatedSense(pos, definition);
            });
    }

    /// <summary>One meaning line of a related word: its part-of-speech label and its gloss.</summary>
    public sealed record RelatedSense(string Pos, string Definition);

    /// <summary>
    /// The result of LookupAsync. Synonyms, Similar and Derivatives are each capped at twelve
    /// entries by the code below; Phrases comes straight from RelatedPhrases.
    /// </summary>
    public sealed record WordRelations(
        IReadOnlyList<RelatedWord> Synonyms,
        IReadOnlyList<RelatedWord> Similar,
        IReadOnlyList<RelatedWord> Derivatives,
        IReadOnlyList<RelatedWord> Phrases);

    /// <summary>词语的近义关系与词源构件。这是参考资料，不参与记忆调度。</summary>
    public sealed class RelatedWords : IDisposable
    {
        /// <summary>
        /// Flags translations that open with an abbreviation or affix label such as "pref." or
        /// "suf.", or with an archaic or dialect marker. The marker may follow a bracketed note, a
        /// part-of-speech label like "n." or an opening bracket. Such candidates are dropped from
        /// similar words and synonyms and ranked last among derivatives.
        /// </summary>
        private static readonly Regex NonstandardSpelling = new(
            @"^\s*(?:abbr|pref|suf|comb|contr)\.|^(?:\[[^\]]*\]\s*)?(?:[a-z]+\.\s*)?" +
            @"(?:\[\s*)?(?:古英语|古义|古语|古用法|方言|古(?:\s|\]))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Removes bracketed or parenthesised notes, in both ASCII and full-width forms, before a
        /// gloss segment is turned into sense tokens.
        /// </summary>
        private static readonly Regex AnnotationPattern = new(
            @"\[[^\]]*\]|［[^］]*］|【[^】]*】|\([^)]*\)|（[^）]*）",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches Chinese glosses of the form "past tense of", "plural of", "comparative of" and
        /// similar. A match marks an entry as a bare inflection of another word.
        /// </summary>
        private static readonly Regex InflectionGlossPattern = new(
            @"的(?:过去式|过去分词|现在分词|复数|第三人称单数|比较级|最高级|ing形式)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// A segment that begins with a bracket label of one to six characters is treated as
        /// domain-specific and skipped when extracting senses and core glosses.
        /// </summary>
        private static readonly Regex DomainJargonSegmentPattern = new(
            @"^(?:［[^］]{1,6}］|\[[^\]]{1,6}\]|【[^】]{1,6}】)",
            RegexOptions.Compiled);
        /// <summary>
        /// Greedy runs of two to four CJK ideographs. A six-character run yields a four-character
        /// token and then a two-character token; a five-character run yields only the first four.
        /// </summary>
        private static readonly Regex HanTokenPattern = new(
            @"[\u4E00-\u9FFF]{2,4}",
            RegexOptions.Compiled);
        /// <summary>
        /// Single characters too generic to count as a sense on their own. They are dropped when a
        /// segment reduces to just one of them.
        /// </summary>
        private static readonly HashSet<string> WeakSingleCharSenses = new(StringComparer.Ordinal)
        {
            "的", "地", "得", "之", "为", "于", "在", "有", "一", "不",
            "人", "事", "物", "上", "下", "中", "出", "入", "来", "去",
            "成", "做", "作", "使", "让", "把", "被", "向", "从", "对",
            "与", "和", "或", "而", "及", "等", "以", "可", "能"
        };
        /// <summary>
        /// Part-of-speech prefixes for derivatives, read from an embedded resource on first use.
        /// The default Lazy mode lets only one thread run the loader.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> DerivativeParts =
            new(LoadDerivativeParts);
        /// <summary>
        /// The first alternative finds a parenthetical, up to 24 characters before and 16 after,
        /// that mentions a given name, surname, place, city, port, capital or region. The second
        /// finds a line that starts, after an optional "n.", with a name or place label.
        /// </summary>
        private static readonly Regex ProperNameGloss = new(
            @"(?:（|\()[^）)]{0,24}(?:男子名|女子名|人名|姓氏|地名|城市|港市|港口|首府|首都|州名|省名|郡名|男名|女名|澳大利亚|英格兰|苏格兰)[^）)]{0,16}(?:）|\))" +
            @"|^(?:\s*n\.\s*)?(?:男子名|女子名|人名|姓氏|地名)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private LocalDictionary _dictionary;
        private readonly string _directory;
        private readonly RelatedPhrases _phrases;
        private ChineseReverseSearch? _chinese;
        /// <summary>
        /// Maps a headword, ignoring case, to the byte offset and length of its JSON record in
        /// related.data.
        /// </summary>
        private readonly Dictionary<string, (long Offset, int Length)> _index =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Candidate spellings with their frequency value from similar-words.tsv. It stays empty
        /// until LoadAsync publishes it, and is never modified afterwards.
        /// </summary>
        private (string Spelling, int Frequency)[] _spellings = [];
        /// <summary>
        /// Serialises use of _data, because each read must set Position and then read without
        /// another thread moving the stream in between.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Null until LoadAsync finds both data files; Available and Read test it.
        /// </summary>
        private FileStream? _data;

        /// <summary>现有的近义词词条。形近词只来自已经离线加载的词典。</summary>
        public RelatedWords(LocalDictionary dictionary, string? directory = null)
        {
            _dictionary = dictionary;
            // Without an explicit directory, the files are looked for in a "data" folder under
            // ApplicationPaths.RuntimeDirectory.
            _directory = directory
                ?? Path.Combine(ApplicationPaths.RuntimeDirectory, "data");
            _phrases = new RelatedPhrases(_dictionary);
        }

        /// <summary>紧凑词库是否已经准备好。</summary>
        public bool Available => _data != null;

        /// <summary>接入已加载的词典反查。查询仍然异步执行，避免常见词被打捞候选拖慢。</summary>
        public void AttachChineseSearch(ChineseReverseSearch chinese) => _chinese = chinese;

        /// <summary>读取纯内存短语索引。</summary>
        public IReadOnlyList<RelatedWord> LookupPhrases(
            string word,
            CancellationToken cancellationToken = default)
            => _phrases.Lookup(word, cancellationToken);

        /// <summary>读取紧凑词库的文件索引，不把整本词典整理进对象图。</summary>
        public Task LoadAsync()
        {
            // Runs on the thread pool so file parsing does not block the caller. Any I/O exception
            // ends up in the returned task.
            return Task.Run(() =>
            {
                string indexPath = Path.Combine(_directory, "related.index.tsv");
                string dataPath = Path.Combine(_directory, "related.data");
                // Both the index and the data file are required. If either is missing the method
                // returns early, so the spelling list is not loaded either and Available stays
                // false.
                if (!File.Exists(indexPath) || !File.Exists(dataPath))
                    return;
                foreach (string line in File.ReadLines(indexPath))
                {
                    string[] cells = line.Split('\t');
                    // Rows need exactly three tab-separated cells with a numeric offset and
                    // length; anything else is skipped. TryAdd keeps the first row for a word,
                    // compared case-insensitively.
                    if (cells.Length == 3 && long.TryParse(cells[1], out long offset) &&
                        int.TryParse(cells[2], out int length))
                        _index.TryAdd(cells[0], (offset, length));
                }
                // The stream is opened only after the whole index is built, so Available turns
                // true before the spelling list below is read.
                _data = File.Open(dataPath, FileMode.Open, FileAccess.Read, FileShare.Read);

                string spellingsPath = Path.Combine(_directory, "similar-words.tsv");
                var spellings = new List<(string Spelling, int Frequency)>();
                // The spelling list is optional. Without it, only confusion siblings appear among
                // similar words.
                if (File.Exists(spellingsPath))
                    foreach (string line in File.ReadLines(spellingsPath))
                    {
                        string[] cells = line.Split('\t');
                        if (cells.Length == 2 && int.TryParse(cells[1], out int frequency))
                            spellings.Add((cells[0], frequency));
                    }
                // Published whole once read, so a lookup sees either no list or all of it.
                _spellings = spellings.ToArray();
            });
        }

        /// <summary>
        /// Returns null when nothing is loaded or the word has no index row. Otherwise it decodes
        /// the word's JSON slice into a fresh Record.
        /// </summary>
        private Record? Read(string word)
        {
            if (_data == null || !_index.TryGetValue(word, out var slice)) return null;
            lock (_gate)
            {
                var buffer = new byte[slice.Length];
                _data.Position = slice.Offset;
                // ReadExactly throws EndOfStreamException, an IOException, if the slice runs past
                // the end of the file.
                _data.ReadExactly(buffer);
                // The slice must be a UTF-8 JSON object whose keys match Record's lower-case
                // property names. A JSON null decodes to a null Record.
                return JsonSerializer.Deserialize<Record>(buffer);
            }
        }

        /// <summary>派生词的名词/形容词词性短词族。当前释义已有词性前缀时调用方不会查表。</summary>
        private static Dictionary<string, string> LoadDerivativeParts()
        {
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A missing resource leaves the table empty, so no derivative gets a part-of-speech
            // prefix.
            using var stream = typeof(RelatedWords).Assembly.GetManifestResourceStream("MemoLex.DerivativeParts.tsv");
            if (stream == null) return parts;
            using var reader = new StreamReader(stream);
            while (reader.ReadLine() is { } line)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                int separator = line.IndexOf('\t');
                // A usable line has a tab that is neither first nor last, so both the word and its
                // label are non-empty. The first line for a word wins.
                if (separator <= 0 || separator >= line.Length - 1) continue;
                parts.TryAdd(line[..separator], line[(separator + 1)..]);
            }
            return parts;
        }

        /// <summary>
        /// Gives callers the record's synonym list, or an empty list when the word is unknown, the
        /// store is not loaded, the stream is already disposed or the slice fails to read or parse.
        /// </summary>
        internal IReadOnlyList<string> SynonymSpellings(string word)
        {
            try { return Read(word)?.synonyms ?? Array.Empty<string>(); }
            catch (Exception error) when (
                error is IOException or JsonException or ObjectDisposedException)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// The record read, spelling search and derivative lookup run inside Task.Run.
        /// BuildSynonymsAsync then runs after that await, because it may itself await Chinese
        /// searches. Unlike SynonymSpellings, read or parse errors here propagate to the caller.
        /// </summary>
        public async Task<WordRelations> LookupAsync(
            string word,
            CancellationToken cancellationToken = default)
        {
            // The token is also passed to Task.Run, so a token already cancelled stops the body
            // from ever running.
            var (record, similar, derivatives, phrases) = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relatedRecord = Read(word);
                var entry = _dictionary.Lookup(word);
                // 确定性形近词优先于拼写编辑距离。其次插入释义真实的词典近形词，修复仅靠
                // 编辑距离找到错误词的情况：restruction（真解释为现在式）应先指向
                // reconstruction（重建），而不是按词频排序的 teachings / assortment。
                var confusionSiblings = WordConfusionBank.GetSiblings(word);
                var confusionSet = new HashSet<string>(confusionSiblings, StringComparer.OrdinalIgnoreCase);
                // Holds spellings that must not be offered as similar words: the word itself, its
                // inflected forms and its derivatives.
                var deduplicationWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { word };
                // 变形词头可能只有括号里的变形词性（如 refilled /v prp；adv）。保留该词头
                // 自己的整条交换关系，防止"已被重新装满"这类词头误当作独立原形列出。
                if (!string.IsNullOrWhiteSpace(entry?.exchange))
                    foreach (string exchange in entry.exchange.Split(
                                 '/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        // Exchange items look like "key:form" separated by '/'. Only items with a
                        // non-empty key and a non-empty form contribute the form.
                        int separator = exchange.IndexOf(':');
                        if (0 < separator && separator < exchange.Length - 1)
                            deduplicationWords.Add(exchange[(separator + 1)..].Trim());
                    }
                // A derivative that is also a confusion sibling is not blocked, so it can still
                // appear among similar words through the confusion list.
                if (relatedRecord?.derivatives != null)
                    foreach (string derivative in relatedRecord.derivatives)
                        if (!confusionSet.Contains(derivative)) deduplicationWords.Add(derivative);

                var candidates = new List<(string Spelling, int Tier, int Distance, int Frequency)>();
                string normalized = word.ToLowerInvariant();
                // The spelling scan only runs for plain ASCII words of 3 to 24 letters. Other
                // inputs get confusion siblings only.
                if (3 <= word.Length && word.Length <= 24 &&
                    word.All(char.IsAsciiLetter))
                {
                    bool longEnoughForRearrangement = normalized.Length >= 5;
                    // Words of five or more letters allow distance 3 and the rearrangement and
                    // long-distance paths; shorter words are limited to distance 2.
                    int maximumDistance = longEnoughForRearrangement ? 3 : 2;
                    foreach (var candidate in _spellings)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (deduplicationWords.Contains(candidate.Spelling) ||
                            confusionSet.Contains(candidate.Spelling))
                            continue;
                        string spelling = candidate.Spelling;
                        int lengthDifference = Math.Abs(spelling.Length - normalized.Length);
                        // This guard also ensures the spelling is non-empty before it is indexed.
                        // For a 3- or 4-letter word the limit is 2, and for a word of 5 or more it
                        // is 3, so an empty spelling always differs in length by more than the
                        // limit.
                        if (lengthDifference > maximumDistance) continue;

                        bool samePrefix = spelling[0] == normalized[0];
                        bool sameSuffix =
                            spelling[^1] == normalized[^1];
                        int commonPrefix = CommonPrefixLength(normalized, spelling);
                        int commonSuffix = CommonSuffixLength(normalized, spelling);
                        // Computed with a cap of 2, so any result of 3 means "more than two" and
                        // sends the candidate to the wider checks below.
                        int distance = SpellingDistance(normalized, spelling, 2);
                        if (distance <= 2)
                        {
                            // For words of five letters or fewer, a distance-2 candidate whose
                            // frequency value exceeds 15000 is dropped before it can fill the
                            // list.
                            if (distance == 2 &&
                                (normalized.Length <= 5 && candidate.Frequency > 15000))
                                continue;
                            // Distance 1 ranks first, at tier 1. Distance 2 is tier 2 when the
                            // first letter matches and tier 3 otherwise. For example, "recieve"
                            // against "receive" is one transposition, so it is tier 1.
                            int tier = distance == 1 ? 1 :
                                samePrefix || commonPrefix >= 2 ? 2 : 3;
                            candidates.Add((spelling, tier, distance, candidate.Frequency));
                            continue;
                        }

                        // Only words of five or more letters reach here, with candidates whose
                        // frequency value is at most 24000. Because distances up to 2 were handled
                        // above, anything added here has a distance of at least 3.
                        if (longEnoughForRearrangement && candidate.Frequency <= 24000)
                        {
                            // The rearrangement path needs either three shared leading letters, or
                            // the same first letter with three shared trailing letters and a
                            // length difference of at most 2.
                            if (commonPrefix >= 3 || (samePrefix && commonSuffix >= 3 &&
                                                     lengthDifference <= 2))
                            {
                                int letterRearrangement = SpellingDistance(
                                    normalized,
                                    spelling,
                                    maximumDistance);
                                if (letterRearrangement <= maximumDistance)
                                {
                                    // With a limit of 3, sharing four or more leading letters
                                    // gives tier 2; otherwise tier 3. Within a tier, smaller
                                    // distance still sorts first.
                                    int tier = commonPrefix >= 4
                                        ? maximumDistance - 1
                                        : maximumDistance;
                                    candidates.Add((spelling, tier,
                                        letterRearrangement, candidate.Frequency));
                                    continue;
                                }
                            }
                            // The last resort accepts distances up to 4 when two leading letters
                            // and the final letter match.
                            if (commonPrefix >= 2 && sameSuffix &&
                                lengthDifference <= 2 && candidate.Frequency <= 20000)
                            {
                                int maximumLongDistance = 4;
                                int longDistance = SpellingDistance(
                                    normalized,
                                    spelling,
                                    maximumLongDistance);
                                if (longDistance <= maximumLongDistance)
                                {
                                    int commonSubsequence = LcsLength(normalized, spelling);
                                    int shorterLength = Math.Min(normalized.Length,
                                        spelling.Length);
                                    // The longest common subsequence must cover at least 60% of
                                    // the shorter spelling. For a shorter length of 8 that needs 5
                                    // letters, since 50 ≥ 48, while 4 letters give 40 and fail.
                                    if (commonSubsequence * 10 >= shorterLength * 6)
                                        candidates.Add((spelling, maximumLongDistance,
                                            longDistance, candidate.Frequency));
                                }
                            }
                        }
                    }
                }

                // Holds at most twelve similar words. addedSimilar starts from the dedup set, so
                // the word, its forms and its derivatives never reappear.
                var similar = new List<RelatedWord>(12);
                var addedSimilar = new HashSet<string>(deduplicationWords,
                    StringComparer.OrdinalIgnoreCase);
                void AddSimilarCandidate(string candidateWord, bool allowProper)
                {
                    // The name is recorded before the checks below, so a rejected candidate is
                    // never looked at again in this lookup.
                    if (similar.Count >= 12 || !addedSimilar.Add(candidateWord)) return;
                    var candidateEntry = _dictionary.Lookup(candidateWord);
                    // A candidate needs a dictionary entry that is not historical or nonstandard
                    // and has at least one CJK character (U+3400 to U+9FFF) in its translation.
                    if (candidateEntry is null || candidateEntry.HasHistoricalDefinition ||
                        NonstandardSpelling.IsMatch(candidateEntry.translation) ||
                        !candidateEntry.translation.Any(character => character is >= '\u3400' and <= '\u9FFF'))
                        return;
                    // Confusion siblings are added with allowProper set, so only spelling
                    // candidates are tested as proper names or bare inflections of the searched
                    // word.
                    if (!allowProper && LooksLikeProperName(candidateEntry)) return;
                    if (!allowProper && IsPureInflection(candidateEntry, word)) return;
                    string display = candidateEntry.DisplayMeaning;
                    if (display.Length == 0) return;
                    similar.Add(new RelatedWord(candidateEntry.word, display));
                }

                // Confusion siblings fill the list before any scored candidate, in the order the
                // bank returns them.
                foreach (string confusion in confusionSiblings)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    AddSimilarCandidate(confusion, true);
                }
                // Candidates sort by tier, then distance, then ascending frequency value, then
                // spelling, which makes the order deterministic.
                foreach (var candidate in candidates.OrderBy(value => value.Tier)
                             .ThenBy(value => value.Distance)
                             .ThenBy(value => value.Frequency)
                             .ThenBy(value => value.Spelling, StringComparer.OrdinalIgnoreCase))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    AddSimilarCandidate(candidate.Spelling, false);
                    if (similar.Count >= 12) break;
                }

                // Derivatives are ranked with frequency preference and given part-of-speech
                // prefixes. Phrases are read from the in-memory phrase index on the same
                // background task.
                return (relatedRecord, similar, DescribeWords(word,
                    relatedRecord?.derivatives ?? Array.Empty<string>(),
                    supplementPartOfSpeech: true, preferFrequency: true),
                    _phrases.Lookup(word, cancellationToken));
            }, cancellationToken);

            // A missing record gives an empty WordNet list, but curated siblings and the Chinese
            // search can still produce synonyms.
            var synonyms = await BuildSynonymsAsync(word, record?.synonyms ?? Array.Empty<string>(),
                cancellationToken);
            return new WordRelations(synonyms, similar, derivatives, phrases);
        }

        /// <summary>人名、地名和民族名条目不应被当作词干的近义释义使用。</summary>
        private static bool LooksLikeProperName(DictionaryEntry entry)
        {
            // A capitalised headword counts as a proper name at once. Otherwise every display line
            // must carry a name or place gloss; an empty meaning returns false.
            if (entry.word.Length > 0 && char.IsUpper(entry.word[0])) return true;
            string[] lines = entry.DisplayMeaning.Split('\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return lines.Length > 0 && lines.All(line => ProperNameGloss.IsMatch(line));
        }

        /// <summary>
        /// Counts matching leading characters, compared ordinally and case-sensitively; it is at
        /// most the shorter length.
        /// </summary>
        private static int CommonPrefixLength(string a, string b)
        {
            int limit = Math.Min(a.Length, b.Length), count = 0;
            while (count < limit && a[count] == b[count]) count++;
            return count;
        }

        /// <summary>
        /// Counts matching trailing characters the same way, indexing from the end.
        /// </summary>
        private static int CommonSuffixLength(string a, string b)
        {
            int limit = Math.Min(a.Length, b.Length), count = 0;
            while (count < limit && a[^(count + 1)] == b[^(count + 1)]) count++;
            return count;
        }

        /// <summary>
        /// Standard longest-common-subsequence length using two rolling rows. After the final swap
        /// the last computed row sits in previous. An empty string on either side gives 0.
        /// </summary>
        private static int LcsLength(string a, string b)
        {
            var previous = new int[b.Length + 1];
            var current = new int[b.Length + 1];
            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                    current[j] = a[i - 1] == b[j - 1]
                        ? previous[j - 1] + 1
                        : Math.Max(previous[j], current[j - 1]);
                (previous, current) = (current, previous);
                Array.Clear(current);
            }
            return previous[b.Length];
        }

        /// <summary>
        /// Turns raw related spellings into display entries, keeping at most twelve. A word without
        /// a dictionary meaning falls back to the gloss in its own record, then to a placeholder.
        /// </summary>
        private IReadOnlyList<RelatedWord> DescribeWords(
            string word,
            IEnumerable<string> words,
            bool supplementPartOfSpeech = false,
            bool preferFrequency = false)
        {
            // Keeps English-looking strings of 1 to 100 characters that start with a letter, drops
            // the searched word, and removes duplicates ignoring case, keeping the first
            // occurrence.
            var pairs = words
                .Where(value => value.Length is > 0 and <= 100 &&
                                char.IsAsciiLetter(value[0]) &&
                                value.All(character => char.IsAsciiLetter(character) ||
                                    character is ' ' or '-' or '.' or '’' or '\'') &&
                                !value.Equals(word, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(value => (Word: value, Entry: _dictionary.Lookup(value)));
            // Entries with a translation always come first. With preferFrequency, historical or
            // nonstandard entries go next-to-last, multi-word phrases follow single words, and
            // FrequencyRank breaks ties. OrderBy is stable, so equal keys keep source order.
            return (preferFrequency
                    ? pairs
                        .OrderBy(value => string.IsNullOrWhiteSpace(value.Entry?.translation) ? 1 : 0)
                        .ThenBy(value => value.Entry is { HasHistoricalDefinition: true } ||
                                         value.Entry is { translation: { } translation } &&
                                         NonstandardSpelling.IsMatch(translation) ? 1 : 0)
                        .ThenBy(value => value.Word.Contains(' ') ? 1 : 0)
                        .ThenBy(value => _dictionary.FrequencyRank(value.Word))
                    : pairs.OrderBy(value => string.IsNullOrWhiteSpace(value.Entry?.translation) ? 1 : 0))
                .Take(12)
                .Select(value =>
                {
                    // Read is not wrapped here, so a failing record read stops the whole lookup.
                    string display = value.Entry?.DisplayMeaning ?? "";
                    if (display.Length == 0)
                        display = DictionaryEntry.FormatDisplayMeaning(
                            Read(value.Word)?.gloss ?? "暂无释义");
                    // A label from DerivativeParts is prefixed only when no line of the meaning
                    // already has a part-of-speech label.
                    if (supplementPartOfSpeech && display.Length > 0 &&
                        DerivativeParts.Value.TryGetValue(value.Word, out string? part) &&
                        !display.Split('\n', StringSplitOptions.None).Any(line =>
                            DictionaryEntry.SplitDisplaySense(line).Pos.Length > 0))
                        display = $"{part} {display}";
                    return new RelatedWord(value.Word, display);
                })
                .ToArray();
        }

        /// <summary>读取简明 Oxford/Collins 的词形交换词条中的 0: 词形还原标签。</summary>
        private static bool TryGetInflectionLemma(DictionaryEntry entry, out string lemma)
        {
            // Returns the first "0:" exchange item that names a different headword of at least two
            // ASCII letters. Other keys and shorter forms are ignored.
            lemma = "";
            if (string.IsNullOrWhiteSpace(entry.exchange)) return false;
            foreach (string exchange in entry.exchange.Split(
                         '/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!exchange.StartsWith("0:", StringComparison.Ordinal) || exchange.Length <= 2)
                    continue;
                string candidate = exchange[2..].Trim();
                if (candidate.Length >= 2 && candidate.All(char.IsAsciiLetter) &&
                    !candidate.Equals(entry.word, StringComparison.OrdinalIgnoreCase))
                {
                    lemma = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>判断条目是否纯粹是另一个词的屈折变形（无任何独立的词典释义）。</summary>
        private static bool IsPureInflection(DictionaryEntry entry, string targetWord)
        {
            // An entry with no lemma mapping is never a bare inflection.
            if (!TryGetInflectionLemma(entry, out string lemma)) return false;
            if (InflectionGlossPattern.IsMatch(entry.translation)) return true;
            // Also treated as an inflection when the searched word begins with the candidate's
            // lemma and that lemma has at least four letters, so forms of the searched word's own
            // stem are dropped.
            if (targetWord.StartsWith(lemma, StringComparison.OrdinalIgnoreCase) && lemma.Length >= 4)
                return true;
            // Otherwise the entry counts as a bare inflection only when it has no tag, no Oxford
            // flag and no Collins value.
            return string.IsNullOrWhiteSpace(entry.tag) &&
                   entry.oxford != "1" &&
                   string.IsNullOrWhiteSpace(entry.collins);
        }

        /// <summary>
        /// An entry counts as a learner word if it has a tag, the Oxford flag or a non-zero Collins
        /// value. Failing those, its frequency rank must be at most 22000.
        /// </summary>
        private bool IsRecognizedLearnerWord(DictionaryEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(entry.tag) || entry.oxford == "1") return true;
            if (!string.IsNullOrWhiteSpace(entry.collins) && entry.collins != "0") return true;
            return _dictionary.FrequencyRank(entry.word) <= 22000;
        }

        /// <summary>
        /// Maps every labelled line to a coarse group: prep, conj, v, adj, adv or n. Unrecognised
        /// labels add nothing, so an unlabelled meaning gives an empty set.
        /// </summary>
        private static HashSet<string> ExtractPosGroups(string displayMeaning)
        {
            var groups = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in displayMeaning.Split('\n',
                         StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string pos = DictionaryEntry.SplitDisplaySense(line)
                    .Pos.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(pos)) continue;

                // The order matters. "prep" is tested first, and "adj" is tested before the
                // shorter "a.", so each label lands in one group.
                if (pos.StartsWith("prep")) groups.Add("prep");
                else if (pos.StartsWith("conj")) groups.Add("conj");
                else if (pos.StartsWith("vt") || pos.StartsWith("vi") || pos.StartsWith("v.")) groups.Add("v");
                else if (pos.StartsWith("adj") || pos.StartsWith("a.")) groups.Add("adj");
                else if (pos.StartsWith("adv") || pos.StartsWith("ad.")) groups.Add("adv");
                else if (pos.StartsWith("n.")) groups.Add("n");
            }
            return groups;
        }

        /// <summary>
        /// Uses only the first non-empty line and the same mapping as ExtractPosGroups. It returns
        /// "" when that line has no recognised label or the meaning is empty.
        /// </summary>
        private static string ExtractPrimaryPosGroup(string displayMeaning)
        {
            string pos = DictionaryEntry.SplitDisplaySense(
                displayMeaning.Split('\n',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .FirstOrDefault() ?? ""
            ).Pos.Trim().ToLowerInvariant();
            if (pos.StartsWith("prep")) return "prep";
            if (pos.StartsWith("conj")) return "conj";
            if (pos.StartsWith("vt") || pos.StartsWith("vi") || pos.StartsWith("v.")) return "v";
            if (pos.StartsWith("adj") || pos.StartsWith("a.")) return "adj";
            if (pos.StartsWith("adv") || pos.StartsWith("ad.")) return "adv";
            if (pos.StartsWith("n.")) return "n";
            return "";
        }

        /// <summary>从释义中提取全部义项行的整句义项，用于语义对齐（第一遍，无深度限制）。</summary>
        private static HashSet<string> ExtractAlignmentSenses(string displayMeaning, int maxLines = int.MaxValue)
        {
            // Breaks meaning lines into Chinese sense tokens used for overlap scoring. A whole
            // segment of two to four ideographs is kept intact; longer or mixed segments
            // contribute only their ideograph runs.
            var senses = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in displayMeaning.Split('\n',
                         StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                         .Take(maxLines))
            {
                string definition = DictionaryEntry.SplitDisplaySense(line).Definition;
                string body = definition.Length > 0 ? definition : line;

                // Both full-width and ASCII commas and semicolons split segments, as do the
                // enumeration comma and the slash.
                foreach (string part in body.Split(
                             new[] { '；', ';', '，', ',', '、', '/' },
                             StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (DomainJargonSegmentPattern.IsMatch(part)) continue;
                    string cleaned = AnnotationPattern.Replace(part, "").Trim();
                    // A trailing adjectival or adverbial particle is removed only from segments
                    // longer than two characters, so a two-character segment keeps its shape.
                    if (cleaned.Length > 2 && (cleaned.EndsWith('的') || cleaned.EndsWith('地')))
                        cleaned = cleaned[..^1];

                    // A lone ideograph is kept unless it is in WeakSingleCharSenses. A lone
                    // non-ideograph falls through to the token path and yields nothing.
                    if (cleaned.Length == 1 && cleaned[0] is >= '\u4E00' and <= '\u9FFF' &&
                        !WeakSingleCharSenses.Contains(cleaned))
                    {
                        senses.Add(cleaned);
                    }
                    else if (cleaned.Length is >= 2 and <= 4 &&
                             cleaned.All(c => c is >= '\u4E00' and <= '\u9FFF'))
                    {
                        senses.Add(cleaned);
                    }
                    else
                    {
                        foreach (Match m in HanTokenPattern.Matches(cleaned))
                            senses.Add(m.Value);
                    }
                }
            }
            return senses;
        }

        private static int SenseOverlapScore(HashSet<string> targetSenses, HashSet<string> candSenses)
        {
            // Scores how well a candidate's senses cover the target's. For example, target senses
            // "快" and "迅速" against candidate senses "快速" and "迅速" give 1 for "快" (contained in a
            // two-character candidate sense) plus 3 for the exact "迅速", a total of 4.
            if (targetSenses.Count == 0 || candSenses.Count == 0) return 0;
            int hits = 0;
            foreach (string t in targetSenses)
            {
                if (candSenses.Contains(t))
                {
                    // An exact match of a multi-character sense is worth 3; an exact single
                    // character is worth 2.
                    hits += t.Length >= 2 ? 3 : 2;
                }
                else if (t.Length == 1)
                {
                    // 单字符只允许作为候选二到三字义项的词素被计入，避免常见单字词低成本误配。
                    if (candSenses.Any(c => c.Length is >= 2 and <= 3 && c.Contains(t, StringComparison.Ordinal)))
                        hits += 1;
                }
                else if (candSenses.Any(c => c.Length >= 2 && (t.Contains(c, StringComparison.Ordinal) ||
                                                              c.Contains(t, StringComparison.Ordinal))))
                {
                    // A partial multi-character match, where either sense contains the other, is
                    // worth 2.
                    hits += 2;
                }
            }
            return hits;
        }

        /// <summary>同词干词（react/reacted、person/persons、system/systems）只保留一个；
        /// 真正接近义（unhappy/miserable）取词干差异大更靠后的形式即可区分。</summary>
        private static bool SharesSameStem(string a, string b)
        {
            // Compares in lower case. Words under five letters only match when identical. For
            // example, "create" loses its final e to "creat", which "creation" starts with, so
            // they share a stem; "make" and "making" do not, being too short.
            string x = a.ToLowerInvariant(), y = b.ToLowerInvariant();
            if (x == y) return true;
            if (Math.Min(x.Length, y.Length) < 5) return false;
            string shorter = x.Length <= y.Length ? x : y;
            string longer = x.Length <= y.Length ? y : x;
            if (shorter.EndsWith('e')) shorter = shorter[..^1];
            return shorter.Length >= 5 && longer.StartsWith(shorter, StringComparison.Ordinal);
        }

        /// <summary>近义词详情：语义对齐优先，词词英解只兜底。</summary>
        private async Task<IReadOnlyList<RelatedWord>> BuildSynonymsAsync(
            string word, IReadOnlyList<string> rawWordNet, CancellationToken cancellationToken)
        {
            // Builds at most twelve synonyms. Curated bank siblings come first, then WordNet and
            // Chinese reverse-search candidates ordered by alignment, and finally a small fallback
            // when fewer than two survive.
            var target = _dictionary.Lookup(word);
            string targetDisplay = target?.DisplayMeaning ?? "";
            string targetPrimaryPos = ExtractPrimaryPosGroup(targetDisplay);
            var targetPosGroups = ExtractPosGroups(targetDisplay);
            // 没有词性切片的释义没有词性交集检查，因此它的每个义项行都是词性语境。
            var targetSenses = ExtractAlignmentSenses(targetDisplay);
            // Prepositions and conjunctions get looser alignment rules and put Chinese
            // reverse-search results first.
            bool isFunctionWord = targetPrimaryPos is "prep" or "conj";

            // The word and all its exchange forms are never offered as synonyms.
            var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { word };
            if (!string.IsNullOrWhiteSpace(target?.exchange))
            {
                foreach (string exchange in target.exchange.Split(
                             '/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    int sep = exchange.IndexOf(':');
                    if (sep > 0 && sep < exchange.Length - 1)
                        excluded.Add(exchange[(sep + 1)..].Trim());
                }
            }

            // 专家语义集合是编辑审查过的相关词库。它不使用词词英解全局词频重排，
            // 因为词频会天然偏向冠词、介词等大量词的近义词；此处只接受当前词典已有解释的词
            // 并保持审查顺序，随后才由词词英解候选补足和语义对齐排序。
            var siblings = WordSynonymBank.GetSiblings(word);
            var curatedList = new List<RelatedWord>();
            var curatedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string sibling in siblings)
            {
                // A sibling is recorded in curatedSet even when it has no usable meaning, so it
                // still blocks the same word from the WordNet and Chinese passes.
                if (excluded.Contains(sibling) || !curatedSet.Add(sibling)) continue;
                var entry = _dictionary.Lookup(sibling);
                if (entry is not null && !string.IsNullOrWhiteSpace(entry.DisplayMeaning))
                    curatedList.Add(new RelatedWord(entry.word, entry.DisplayMeaning));
            }

            var semanticList = new List<(RelatedWord Item, int PosTier, int SenseScore, int Rank)>();
            var unalignedWordNet = new List<(RelatedWord Item, int PosTier, int Rank)>();
            // Shared across the WordNet loop so each headword is scored once, including after an
            // inflection has been replaced by its lemma.
            var seenAll = new HashSet<string>(excluded, StringComparer.OrdinalIgnoreCase);
            seenAll.UnionWith(curatedSet);
            foreach (string raw in rawWordNet)
            {
                string candidateWord = raw.Trim();
                // Keeps lower-case candidates of 2 to 40 characters made of letters, spaces or
                // hyphens.
                if (candidateWord.Length is < 2 or > 40 ||
                    !char.IsAsciiLetter(candidateWord[0]) || char.IsUpper(candidateWord[0]) ||
                    !candidateWord.All(ch => char.IsAsciiLetter(ch) || ch == ' ' || ch == '-'))
                    continue;

                var entry = _dictionary.Lookup(candidateWord);
                if (entry is null || entry.HasHistoricalDefinition ||
                    NonstandardSpelling.IsMatch(entry.translation) || LooksLikeProperName(entry)) continue;

                // WordNet 有时把词库释义精确的具体词落在屈折形式上（如 knights）。
                // 这些表层词形词条自身没有可用释义；屈折 → 原形的确定映射已经存在于
                // 本地词典中，很适合把原词条作为更稳妥的近义词替代项。
                if (TryGetInflectionLemma(entry, out var lemma))
                {
                    // An inflection whose lemma is already excluded or curated is dropped rather
                    // than duplicated.
                    if (excluded.Contains(lemma) || curatedSet.Contains(lemma)) continue;
                    if (_dictionary.Lookup(lemma) is { } lemmaEntry &&
                        !lemmaEntry.HasHistoricalDefinition &&
                        !NonstandardSpelling.IsMatch(lemmaEntry.translation) &&
                        !LooksLikeProperName(lemmaEntry))
                        entry = lemmaEntry;
                    else if (InflectionGlossPattern.IsMatch(entry.translation))
                        continue;
                }

                // Checks run on the possibly substituted entry: no capitals, no repeats, no
                // multi-word headwords and only recognised learner words.
                if (char.IsUpper(entry.word[0]) || !seenAll.Add(entry.word) || entry.word.Contains(' ') ||
                    !IsRecognizedLearnerWord(entry))
                    continue;
                string display = entry.DisplayMeaning;
                if (string.IsNullOrWhiteSpace(display)) continue;

                var candPosGroups = ExtractPosGroups(display);
                string candPrimaryPos = ExtractPrimaryPosGroup(display);
                // Tier 2 means the same primary part of speech, tier 1 means any shared group, and
                // tier 0 means neither.
                int posTier = !string.IsNullOrEmpty(targetPrimaryPos) && candPrimaryPos == targetPrimaryPos
                    ? 2
                    : (targetPosGroups.Count > 0 && candPosGroups.Overlaps(targetPosGroups) ? 1 : 0);
                // senseScore compares only the candidate's first line, while senseScoreAll uses
                // every line. Tier 1 candidates use the narrower score.
                int senseScore = SenseOverlapScore(targetSenses,
                    ExtractAlignmentSenses(display, 1));
                int senseScoreAll = SenseOverlapScore(targetSenses, ExtractAlignmentSenses(display));
                int rank = _dictionary.FrequencyRank(entry.word);
                // With no target senses, every candidate counts as aligned. Tier 2 needs any
                // overlap. Tier 1 needs a first-line hit or a total of at least 5. Function words
                // need only some overlap.
                bool semanticallyAligned =
                    targetSenses.Count == 0 ||
                    posTier == 2 && senseScoreAll > 0 ||
                    posTier == 1 && (senseScore > 0 || senseScoreAll >= 5) ||
                    (isFunctionWord && senseScoreAll > 0);
                // Unaligned candidates are kept for the fallback only when they share some part of
                // speech, or when the target is a function word.
                if (semanticallyAligned)
                    semanticList.Add((new RelatedWord(entry.word, display), posTier, senseScoreAll, rank));
                else if (posTier >= 1 || isFunctionWord)
                    unalignedWordNet.Add((new RelatedWord(entry.word, display), posTier, rank));
            }

            // Aligned WordNet candidates sort by tier, then sense score, both descending, then
            // ascending frequency rank.
            var orderedAlignedWn = semanticList.OrderByDescending(x => x.PosTier)
                .ThenByDescending(x => x.SenseScore)
                .ThenBy(x => x.Rank)
                .Select(x => x.Item)
                .ToList();

            // 构造一个小的语义锚点，并将词典反查作为补充候选运行。
            // 未找到锚点或反查不可用时保持现有 WordNet 候选，不清空列表。
            var chineseSupplemental = new List<RelatedWord>();
            // The reverse search runs for single words with a meaning, and only for function words
            // or when curated and aligned candidates total fewer than eight.
            if (_chinese is { Available: true } &&
                !word.Contains(' ') &&
                !string.IsNullOrWhiteSpace(targetDisplay) &&
                (isFunctionWord || curatedList.Count + orderedAlignedWn.Count < 8))
            {
                var coreGlosses = ExtractCoreChineseGlosses(targetDisplay);
                if (coreGlosses.Count > 0)
                {
                    var supplemental =
                        new List<(string Word, string Display, int PosTier, int SenseScore, int SourceOrder, double ReverseScore, int Rank)>();
                    var seenSupplemental = new HashSet<string>(excluded, StringComparer.OrdinalIgnoreCase);
                    seenSupplemental.UnionWith(curatedSet);
                    foreach (var candidate in orderedAlignedWn)
                        seenSupplemental.Add(candidate.Word);

                    // At most three of the up to four core glosses are searched, each for 24
                    // results.
                    int maximumAnchors = Math.Min(3, coreGlosses.Count);
                    for (int gloss = 0; gloss < maximumAnchors; gloss++)
                    {
                        string anchor = coreGlosses[gloss];
                        cancellationToken.ThrowIfCancellationRequested();
                        ChineseSearchPage page;
                        // A search that throws ArgumentException or IOException skips that anchor;
                        // cancellation is not caught and ends the lookup.
                        try { page = await _chinese.SearchAsync(anchor, 24, cancellationToken); }
                        catch (Exception error) when (
                            error is ArgumentException or IOException)
                        {
                            continue;
                        }
                        foreach (var result in page.Items)
                        {
                            string raw = result.Word.Trim();
                            if (raw.Length is < 2 or > 26 || raw.Contains(' ') ||
                                raw.Contains('-') || !raw.All(char.IsAsciiLetter) ||
                                char.IsUpper(raw[0]))
                                continue;

                            var entry = _dictionary.Lookup(raw);
                            if (entry is null || entry.HasHistoricalDefinition ||
                                NonstandardSpelling.IsMatch(entry.translation) || LooksLikeProperName(entry))
                                continue;
                            if (TryGetInflectionLemma(entry, out var lemma))
                            {
                                if (excluded.Contains(lemma) || curatedSet.Contains(lemma)) continue;
                                // Unlike the WordNet pass, an inflection here is kept only when
                                // its lemma entry passes every check; otherwise the result is
                                // dropped.
                                if (_dictionary.Lookup(lemma) is not { } lemmaEntry ||
                                    lemmaEntry.HasHistoricalDefinition ||
                                    NonstandardSpelling.IsMatch(lemmaEntry.translation) ||
                                    LooksLikeProperName(lemmaEntry) || char.IsUpper(lemmaEntry.word[0]))
                                    continue;
                                entry = lemmaEntry;
                            }

                            string candidate = entry.word;
                            // Results sharing a stem with the searched word are dropped, and
                            // seenSupplemental keeps only the first anchor's occurrence of each
                            // word.
                            if (char.IsUpper(candidate[0]) ||
                                SharesSameStem(candidate, word) || !seenSupplemental.Add(candidate) ||
                                !IsRecognizedLearnerWord(entry))
                                continue;
                            string display = entry.DisplayMeaning;
                            if (string.IsNullOrWhiteSpace(display)) continue;

                            int senseScore = SenseOverlapScore(targetSenses,
                                ExtractAlignmentSenses(display, 1));
                            int senseScoreAll = SenseOverlapScore(targetSenses, ExtractAlignmentSenses(display));
                            // A reverse-search hit must share at least one sense fragment with the
                            // target, whatever its part of speech.
                            if (senseScoreAll == 0) continue;

                            var candidatePosGroups = ExtractPosGroups(display);
                            string candidatePrimaryPos = ExtractPrimaryPosGroup(display);
                            int posTier = !string.IsNullOrEmpty(targetPrimaryPos) &&
                                          candidatePrimaryPos == targetPrimaryPos ? 2 :
                                targetPosGroups.Count > 0 &&
                                candidatePosGroups.Overlaps(targetPosGroups) ? 1 : 0;
                            // Content words also need tier 2, or tier 1 with a first-line hit or a
                            // total of at least 5, the same bar the WordNet pass uses.
                            if (!isFunctionWord &&
                                (posTier == 0 ||
                                 (posTier == 1 && senseScore == 0 && senseScoreAll < 5)))
                                continue;

                            int rank = _dictionary.FrequencyRank(candidate);
                            supplemental.Add((candidate, display, posTier,
                                senseScoreAll, gloss, result.Score, rank));
                        }
                    }

                    // Hits sort by tier, then by which anchor found them, then by sense score,
                    // frequency rank and the search's own score.
                    chineseSupplemental = supplemental
                        .OrderByDescending(x => x.PosTier)
                        .ThenBy(x => x.SourceOrder)
                        .ThenByDescending(x => x.SenseScore)
                        .ThenBy(x => x.Rank)
                        .ThenByDescending(x => x.ReverseScore)
                        .Select(x => new RelatedWord(x.Word, x.Display))
                        .ToList();
                }
            }

            var merged = new List<RelatedWord>(12);
            var added = new HashSet<string>(excluded, StringComparer.OrdinalIgnoreCase);
            // Add enforces the twelve-item cap and skips words already added or excluded. Unless
            // allowStemSibling is set, it also skips any word sharing a stem with an item already
            // merged.
            void Add(RelatedWord item, bool allowStemSibling = false)
            {
                if (merged.Count >= 12 || !added.Add(item.Word)) return;
                if (!allowStemSibling && merged.Any(existing =>
                        SharesSameStem(existing.Word, item.Word))) return;
                merged.Add(item);
            }

            // Curated entries may share stems with each other, but later candidates are still
            // checked against them.
            foreach (var item in curatedList)
                Add(item, allowStemSibling: true);

            // 介词/连词保持原有顺序：中文反查结果优先。实义词始终保留词义对齐优先的排序，
            // 避免低成本 Han 切片反查将相互无义项支撑的候选词提升到可信位置。
            var wordNetPass = isFunctionWord ? chineseSupplemental : orderedAlignedWn;
            var chinesePass = isFunctionWord ? orderedAlignedWn : chineseSupplemental;
            // Items from both passes go through the same stem and duplicate checks, so the first
            // pass wins any conflict.
            foreach (var item in wordNetPass)
                Add(item);
            foreach (var item in chinesePass)
                Add(item);

            // 兜底：原词典词性切片和词词英解解释词性都不可用时，允许少量词性隔离的 WordNet
            // 候选出现，但不让词性检查放大脆弱的语义对齐。
            if (merged.Count < 2)
            {
                // When fewer than two synonyms survive, at most three unaligned candidates are
                // tried, by tier and rank, stopping once the list holds three.
                foreach (var item in unalignedWordNet
                             .OrderByDescending(x => x.PosTier).ThenBy(x => x.Rank).Take(3))
                {
                    Add(item.Item);
                    if (merged.Count >= 3) break;
                }
            }
            return merged;
        }

        /// <summary>按目标义项顺序提取核心中文义项，跳过仅有专门术语标注的义项。</summary>
        private static List<string> ExtractCoreChineseGlosses(string displayMeaning)
        {
            // Picks up to four distinct sense anchors from the first two meaning lines. Unlike
            // ExtractAlignmentSenses, single characters are never kept, and a longer segment
            // contributes only its first ideograph run.
            var glosses = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in displayMeaning.Split('\n',
                         StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                         .Take(2))
            {
                string definition = DictionaryEntry.SplitDisplaySense(line).Definition;
                string body = definition.Length > 0 ? definition : line;
                foreach (string part in body.Split(
                             new[] { '，', ',', '；', ';', '、', '/' },
                             StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (DomainJargonSegmentPattern.IsMatch(part)) continue;

                    string cleaned = AnnotationPattern.Replace(part, "").Trim();
                    if (cleaned.Length > 2 && (cleaned.EndsWith('的') || cleaned.EndsWith('地')))
                        cleaned = cleaned[..^1];

                    if (cleaned.Length is >= 2 and <= 4 &&
                        cleaned.All(character => character is >= '\u4E00' and <= '\u9FFF'))
                    {
                        if (seen.Add(cleaned)) glosses.Add(cleaned);
                    }
                    else
                    {
                        var match = HanTokenPattern.Match(cleaned);
                        if (match.Success && seen.Add(match.Value)) glosses.Add(match.Value);
                    }
                    // Returns as soon as four anchors are found, so later segments and the second
                    // line may go unread.
                    if (glosses.Count >= 4) return glosses;
                }
            }
            return glosses;
        }

        // 拼写编辑距离 (OSA)：相邻两字符互换只算一次编辑。
        internal static int SpellingDistance(string a, string b, int maximum)
        {
            // Returns the restricted (OSA) distance when it is at most maximum, and maximum + 1
            // otherwise. A length gap already over the limit returns immediately.
            if (Math.Abs(a.Length - b.Length) > maximum) return maximum + 1;
            var previous = Enumerable.Range(0, b.Length + 1).ToArray();
            var beforePrevious = (int[])previous.Clone();
            var current = new int[b.Length + 1];
            for (int i = 1; i <= a.Length; i++)
            {
                // Cells outside the band keep the value maximum + 1, which acts as infinity for
                // the next row.
                Array.Fill(current, maximum + 1);
                current[0] = i;
                int rowMinimum = maximum + 1;
                // Only cells within maximum of the diagonal are computed, because any cell further
                // out already costs more than the limit.
                for (int j = Math.Max(1, i - maximum); j <= Math.Min(b.Length, i + maximum); j++)
                {
                    current[j] = Math.Min(previous[j] + 1,
                        Math.Min(current[j - 1] + 1,
                            previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1)));
                    // beforePrevious holds row i - 2 here, so the transposition step reads two rows back.
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        current[j] = Math.Min(current[j], beforePrevious[j - 2] + 1);
                    rowMinimum = Math.Min(rowMinimum, current[j]);
                }
                // No later row can drop below this row's minimum, so a row entirely over the limit
                // ends the search. The two swaps after this keep the finished row in previous and
                // row i - 1 in beforePrevious, reusing the third buffer.
                if (rowMinimum > maximum) return maximum + 1;
                (previous, current) = (current, previous);
                (beforePrevious, current) = (current, beforePrevious);
            }
            // For example, "recieve" against "receive" with a limit of 2 returns 1. The
            // transposition step reads the two-rows-back value 0 at i = 5, j = 5 and adds 1, where
            // plain edit distance would give 2.
            return previous[b.Length];
        }

        /// <summary>
        /// Read keeps seeing a non-null _data after disposal and then throws
        /// ObjectDisposedException, which SynonymSpellings turns into an empty list.
        /// </summary>
        public void Dispose() => _data?.Dispose();

        /// <summary>
        /// Property names are lower case to match the JSON keys; a key missing from a record leaves
        /// the empty default.
        /// </summary>
        private sealed class Record
        {
            public string[] synonyms { get; set; } = Array.Empty<string>();
            public string[] derivatives { get; set; } = Array.Empty<string>();
            public string gloss { get; set; } = "";
        }
    }
}
