/*
 * Finds English headwords for a Chinese meaning, using a prebuilt gram index over the dictionary's
 * translations. LoadAsync reads the index files once on a background task; it checks that they
 * match the loaded dictionary and fills the token table, the curated synonym map and the open
 * postings stream. SearchAsync expands the normalized query into weighted variants (prefix
 * stripping, alias groups, curated equivalents). For each variant it intersects the posting lists
 * of its grams to collect candidate rows. Each candidate is then rescored against its own
 * translation senses, adjusted for word familiarity, filtered against the best score and ordered.
 * The search throws IOException until a load has succeeded.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MemoLex.Core;

/// <summary>
/// Cached Chinese reverse index over ECDICT translations. Query variants are
/// matched by overlapping Chinese bigrams and ranked by sense position.
/// </summary>
public sealed class ChineseReverseSearch : IDisposable
{
    /// <summary>
    /// Supplies the row count, index file path, id-to-word mapping and entry lookup that the index
    /// is checked against and resolved through.
    /// </summary>
    private LocalDictionary _dictionary;
    private readonly string _directory;
    /// <summary>
    /// Maps a gram key ("1:" plus one character, or "2:" plus a bigram) to the byte range of its
    /// posting list in the postings file.
    /// </summary>
    private readonly Dictionary<string, (long Offset, int Bytes)> _tokens;
    private Dictionary<string, SemanticEntry> _semantic;
    /// <summary>
    /// Stays null until every load check passes; Available reads it.
    /// </summary>
    private FileStream? _postings;
    /// <summary>
    /// Serializes seek-and-read on the one shared stream, because searches run concurrently on the
    /// thread pool.
    /// </summary>
    private readonly object _gate;
    private readonly object _loadGate;
    private Task? _loadTask;

    /// <summary>
    /// One Han character in U+3400–U+9FFF; everything else is dropped when text is reduced to
    /// Chinese.
    /// </summary>
    private static readonly Regex Han = new(@"[\u3400-\u9fff]", RegexOptions.Compiled);
    /// <summary>
    /// Removes ASCII brackets, ASCII parentheses and full-width parentheses with their contents
    /// before a translation line is split into senses.
    /// </summary>
    private static readonly Regex Annotation =
        new(@"\[[^\]]*\]|\([^)]*\)|（[^）]*）", RegexOptions.Compiled);
    /// <summary>
    /// Tested against the text before a match; the $ anchor means the negating word must sit right
    /// before it, so "不快乐" counts as a negated "快乐".
    /// </summary>
    private static readonly Regex NegativePrefix =
        new(@"(?:不|没|无|非|未|欠|没有|缺乏|缺少|欠缺|不能|不太|难以|不善|不宜|不受)$",
            RegexOptions.Compiled);

    public ChineseReverseSearch(LocalDictionary dictionary, string? directory = null)
    {
        _dictionary = dictionary;
        _directory = directory ?? Path.Combine(ApplicationPaths.RuntimeDirectory, "data");
        _tokens = new(StringComparer.Ordinal);
        _semantic = new(StringComparer.Ordinal);
        _gate = new();
        _loadGate = new();
    }

    public bool Available => _postings is not null;
    public static bool ContainsChinese(string text) => Han.IsMatch(text);
    /// <summary>
    /// Keeps only Han characters, then drops a trailing 的 only if more than two remain: "快乐的"
    /// becomes "快乐", but "好的" stays as it is.
    /// </summary>
    internal static string Normalize(string text)
    {
        var value = LiteralChinese(text);
        return value.Length > 2 && value.EndsWith('的') ? value[..^1] : value;
    }
    private static string LiteralChinese(string text) =>
        string.Concat(Han.Matches(text).Select(match => match.Value));

    /// <summary>
    /// A variant equal to any member brings in every member of its group as an alias.
    /// </summary>
    private static readonly string[][] AliasGroups = new[]
    {
        new[] { "快乐", "开心", "高兴", "愉快", "愉悦", "喜悦", "欢乐", "快活" },
        new[] { "健谈", "爱说话", "爱讲话", "喜欢说话", "多话", "话多", "善于交谈", "饶舌", "多嘴" },
        new[] { "聪明", "聪慧", "聪颖", "机智", "伶俐" },
        new[] { "美丽", "漂亮", "好看", "俊美", "秀丽" },
        new[] { "生气", "愤怒", "发怒", "恼怒", "恼火", "气愤" },
        new[] { "勤奋", "勤劳", "勤勉", "用功", "刻苦" },
        new[] { "安静", "宁静", "寂静", "幽静", "静谧" },
        new[] { "准确", "精确", "精准", "确切" },
        new[] { "快速", "迅速", "飞快", "快捷" },
        new[] { "缓慢", "慢速", "迟缓" },
        new[] { "重要", "重大", "要紧", "至关重要" },
        new[] { "困难", "艰难", "艰巨", "棘手" },
        new[] { "容易", "简单", "轻易" },
        new[] { "诚实", "诚恳", "真诚", "坦诚" },
        new[] { "勇敢", "英勇", "无畏", "胆大" },
        new[] { "害怕", "恐惧", "畏惧", "惧怕" },
        new[] { "悲伤", "伤心", "难过", "哀伤", "忧伤" },
        new[] { "疲惫", "疲劳", "疲倦", "劳累" },
        new[] { "巨大", "庞大", "硕大", "极大" },
        new[] { "微小", "细小", "渺小", "极小" },
    };

    /// <summary>
    /// Loads the index off the UI thread; the load task is started once and cached.
    /// </summary>
    public Task LoadAsync()
    {
        // The assignment inside the lock lets concurrent callers share one task; a load that
        // returned early or threw stays cached and is not retried.
        lock (_loadGate) return _loadTask ??= Task.Run(LoadIndex);
    }

    private void LoadIndex()
    {
        var postings = Path.Combine(_directory, "chinese.postings");
        var tokensPath = Path.Combine(_directory, "chinese.tokens.tsv");
        var metadataPath = Path.Combine(_directory, "chinese.meta.json");
        var semanticPath = Path.Combine(_directory, "chinese.synonyms.json");
        // If any of the four files is missing, the load returns with the index unavailable.
        if (!File.Exists(postings) || !File.Exists(tokensPath)
            || !File.Exists(metadataPath) || !File.Exists(semanticPath)) return;

        using var metadata = JsonDocument.Parse(File.ReadAllText(metadataPath));
        using (var source = File.OpenRead(_dictionary.IndexPath))
        {
            // The hex SHA-256 of the whole dictionary index file must equal the metadata value,
            // ignoring case; otherwise the postings belong to other rows and are not used.
            if (!Convert.ToHexString(SHA256.HashData(source)).Equals(metadata.RootElement
                    .GetProperty("dictionary_index_sha256").GetString(),
                    StringComparison.OrdinalIgnoreCase)) return;
        }
        // The stream is held in a nullable local so the finally block closes it on every early
        // return or exception; nulling it after handing it to _postings transfers ownership.
        FileStream? stream = File.Open(postings, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // leaveOpen is true, so disposing the reader does not close the stream being kept.
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            // The header is a 4-byte ASCII magic followed by an Int32 row count, so list data
            // starts at byte 8; this is why token offsets below 8 are rejected.
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "CJX1"
                || reader.ReadInt32() != _dictionary.SourceRowCount) return;
            // Each line holds gram, offset and byte length separated by tabs; malformed lines and
            // ranges past the end of the file are skipped, and for a duplicate gram the first line
            // wins.
            foreach (var line in File.ReadLines(tokensPath))
            {
                var fields = line.Split('\t');
                if (fields.Length == 3 && long.TryParse(fields[1],
                        NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out var offset) && int.TryParse(fields[2], out var length)
                    && offset >= 8 && length >= 0 && offset + length <= stream.Length)
                    _tokens.TryAdd(fields[0], (offset, length));
            }
            // A JSON null becomes an empty map.
            _semantic = JsonSerializer.Deserialize<Dictionary<string, SemanticEntry>>(
                File.ReadAllText(semanticPath)) ?? new(StringComparer.Ordinal);
            _postings = stream;
            stream = null;
        }
        finally { stream?.Dispose(); }
    }

    /// <summary>
    /// Decodes a delta-coded varint list of row ids; an unknown gram or an unavailable index gives
    /// an empty list.
    /// </summary>
    private int[] Posting(string token, CancellationToken cancellation)
    {
        if (_postings is null || !_tokens.TryGetValue(token, out var location))
            return Array.Empty<int>();
        var bytes = new byte[location.Bytes];
        // Only the seek and the read hold the lock; decoding runs outside it.
        lock (_gate)
        {
            _postings.Position = location.Offset;
            _postings.ReadExactly(bytes);
        }
        var result = new List<int>();
        var value = 0;
        var shift = 0;
        var delta = 0;
        foreach (var b in bytes)
        {
            cancellation.ThrowIfCancellationRequested();
            // Each byte adds 7 low bits, least significant group first, and a set high bit means
            // more bytes follow. For example, 0x05 then 0x83 0x01 yields id 5, then a gap of 3 +
            // (1 << 7) = 131, giving id 136.
            delta |= (b & 0x7f) << shift;
            if ((b & 0x80) != 0)
            {
                shift += 7;
                // A shift above 28 means more than five bytes, which cannot fit an Int32 gap.
                if (shift > 28) throw new InvalidDataException("中文索引格式异常。");
            }
            else
            {
                value += delta;
                result.Add(value);
                delta = shift = 0;
            }
        }
        return result.ToArray();
    }

    /// <summary>Query-time transformations: prefix stripping, alias groups and curated equivalents.</summary>
    private IReadOnlyList<QueryVariant> Variants(string query)
    {
        var variants = new Dictionary<string, QueryVariant>(StringComparer.Ordinal);
        // Normalizes the text and keeps 1–40 characters; for a duplicate text the higher weight
        // wins and brings its own Direct flag.
        void Add(string text, double weight, bool direct = false)
        {
            text = Normalize(text);
            var length = text.Length;
            if (length < 1 || length > 40) return;
            if (!variants.TryGetValue(text, out var previous) || weight > previous.Weight)
                variants[text] = new(text, weight, direct);
        }

        Add(query, 1, true);
        var stripped = query;
        // Prefixes are tried in this order and each is removed at most once, only if at least two
        // characters remain. The normalized "我觉得很开心" loses "我觉得" and then "很", giving "开心" at
        // weight 0.94.
        foreach (var prefix in new[] { "我觉得", "我感到", "感觉很", "心情很", "感到", "觉得", "非常", "十分", "特别", "很" })
            if (stripped.StartsWith(prefix, StringComparison.Ordinal) && stripped.Length > prefix.Length + 1)
                stripped = stripped[prefix.Length..];
        if (stripped != query) Add(stripped, .94, false);

        // Expansion runs over a snapshot, so aliases and equivalents are expanded one level only,
        // not from one another.
        foreach (var seed in variants.Values.ToArray())
        {
            foreach (var group in AliasGroups.Where(group =>
                         group.Contains(seed.Text, StringComparer.Ordinal)))
                foreach (var alias in group)
                    Add(alias, .97 * seed.Weight, false);
            if (_semantic.TryGetValue(seed.Text, out var semantic))
                foreach (var equivalent in semantic.equivalents)
                    Add(equivalent, .94 * seed.Weight, false);
        }

        // At most the 40 heaviest variants are searched.
        return variants.Values.OrderByDescending(value => value.Weight).Take(40).ToArray();
    }

    private static Sense[] Senses(string translation)
    {
        var values = new List<Sense>();
        foreach (var chunk in translation.Split('\n'))
        {
            // The specialist flag is read before annotations are stripped, so a line that opens
            // with a bracketed field label is marked specialist.
            var specialist = chunk.TrimStart().StartsWith('[');
            // “adj. 健康的 / v. 健康” belongs to the adj. part-of-speech, not verb.
            var pos = "";
            // The part-of-speech label carries forward to later clauses of the same line until
            // another label appears, and it resets on each new line.
            foreach (var clause in Regex.Split(Annotation.Replace(chunk, ""), "[,，;；]"))
            {
                var label = Regex.Match(clause, @"^\s*(n|a|adj|adv|v|vt|vi)\.");
                if (label.Success) pos = label.Groups[1].Value;
                var normalized = Normalize(clause);
                // A bare adjective headword like “健康的” should rank like
                // “健康”; for verb senses, keep “感到高兴的” distinct.
                if ((pos is "a" or "adj") && normalized.Length > 1
                    && normalized.EndsWith('的')) normalized = normalized[..^1];
                // Order counts kept senses across the whole translation, so later lines rank
                // lower; clauses with no Chinese are dropped.
                if (normalized.Length > 0)
                    values.Add(new(clause.Trim(), normalized,
                        LiteralChinese(clause), specialist, values.Count, pos));
            }
        }
        return values.ToArray();
    }

    private static double MeaningScore(Sense sense, string query)
    {
        // Every tier loses 110 for a specialist sense and 19 per earlier sense, capped at 180; an
        // exact sense at order 2 scores 1100 − 38 = 1062.
        if (sense.Normalized == query)
            return 1_100 - (sense.Specialist ? 110 : 0)
                - Math.Min(180, sense.Order * 19);
        // Verb expansions may intentionally omit an English subject, but a
        // different object is a different experience: “感到恐惧的” must never
        // rank as a translation of “恐惧”.
        foreach (var prefix in new[] { "感到", "觉得", "令人", "让人", "使人",
                     "非常", "十分", "能", "能够", "可", "可以" })
            if (sense.Normalized == prefix + query)
                return 1075 - (sense.Specialist ? 110 : 0)
                    - Math.Min(180, sense.Order * 19);
        // A one-character query scores only by exact or prefixed equality, never by containment.
        if (query.Length == 1) return 0;
        var start = sense.Normalized.IndexOf(query, StringComparison.Ordinal);
        if (start < 0) return 0;
        if (start > 0 && NegativePrefix.IsMatch(sense.Normalized[..start])) return 0;
        // Sense "快乐地度过" (5 characters) with query "快乐" gives coverage 0.4 and a score of 590 + 132
        // = 722 at order 0.
        var coverage = (double)query.Length / sense.Normalized.Length;
        if (coverage < .25) return 0;
        return 590 + coverage * 330 - (sense.Specialist ? 110 : 0)
            - Math.Min(180, sense.Order * 19);
    }

    /// <summary>Prefers ordinary learner-level words over obscure homographs.</summary>
    private static double Familiarity(DictionaryEntry entry)
    {
        // Takes the better (smaller) positive rank of the two frequency fields; missing or
        // non-numeric fields count as unranked.
        var rank = new[] { entry.bnc, entry.frq }
            .Select(text => int.TryParse(text, out var value) && value > 0 ? value : int.MaxValue)
            .Min();
        // Rank 1000 gives 105 − 3 × 18 = 51; rank 1 gives 105, and no rank gives 0.
        var score = rank == int.MaxValue ? 0 : Math.Max(0, 105 - Math.Log10(rank) * 18);
        if (int.TryParse(entry.collins, out var stars)) score += Math.Min(stars, 5) * 8;
        if (entry.oxford == "1") score += 12;
        if (entry.tag.Split(' ').Any(tag => tag is "cet4" or "cet6" or "ky"))
            score += 10;
        // Proper nouns and exotic words stay searchable, but should not win by
        // merely being rows in a translation dump.
        if (rank == int.MaxValue && string.IsNullOrEmpty(entry.collins)
            && entry.oxford != "1" && string.IsNullOrEmpty(entry.tag)) score -= 70;
        // Headwords with capitals lose 30, and each space in a phrase costs 4.
        if (entry.word.Any(char.IsUpper)) score -= 30;
        score -= entry.word.Count(character => character == ' ') * 4;
        return score;
    }

    public Task<ChineseSearchPage> SearchAsync(
        string raw, int limit = 40, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // The query loses its trailing 的 for matching, while literalQuery keeps every Han
            // character for the exact-sense test.
            var query = Normalize(raw);
            var literalQuery = LiteralChinese(raw);
            var length = query.Length;
            // The length rule applies to the normalized Chinese, and a raw input over 100
            // characters is rejected as well.
            if (length is < 1 or > 40 || raw.Length > 100)
                throw new ArgumentException("请输入 1–40 个汉字的中文含义。");
            // A query made only of a filler word returns an empty page, even before the index is
            // loaded.
            if (new[] { "的", "了", "和", "是", "一个", "什么" }.Contains(query))
                return new ChineseSearchPage(raw, Array.Empty<ChineseSearchResult>(), 0);
            if (!Available) throw new IOException("用中文找单词所需的词库还没加载好。请确认软件包已完整解压或安装。");
            var variants = Variants(query);
            var candidates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Candidates are keyed by headword, ignoring case, so several ids for one word keep
            // the highest seed score; ids outside the row range are ignored.
            void Add(int id, double score = 0)
            {
                if (id < 0 || id >= _dictionary.SourceRowCount) return;
                var word = _dictionary.SourceWord(id);
                if (!candidates.TryGetValue(word, out var previous) || score > previous)
                    candidates[word] = score;
            }

            foreach (var variant in variants)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // All bigrams of a variant must occur in the same row,
                // preventing isolated Chinese characters from leaking.
                var pages = (variant.Text.Length == 1
                        ? new[] { "1:" + variant.Text }
                        : Enumerable.Range(0, variant.Text.Length - 1)
                            .Select(index => "2:" + variant.Text.Substring(index, 2))
                            .Distinct().ToArray())
                    .Select(gram => Posting(gram, cancellationToken))
                    .OrderBy(page => page.Length).ToArray();
                // Lists are sorted shortest first, so an empty first list means some gram has no
                // rows and nothing can match; otherwise intersecting from the smallest set lets
                // the loop stop as soon as it is empty.
                if (pages.Length > 0 && pages[0].Length > 0)
                {
                    var intersection = pages[0].ToHashSet();
                    foreach (var page in pages.Skip(1))
                    {
                        intersection.IntersectWith(page);
                        if (intersection.Count == 0) break;
                    }
                    // Rows found through grams enter with seed score 0 and must earn their score
                    // from their senses.
                    foreach (var id in intersection) Add(id);
                }
                // Curated synonym maps recover rows directly by id.
                if (_semantic.TryGetValue(variant.Text, out var semantic))
                    foreach (var id in semantic.ids)
                    {
                        // Curated ids enter with 1010 times the variant weight, so they can pass
                        // the 640 cutoff without any sense match.
                        Add(id, 1_010 * variant.Weight);
                    }
            }

            var results = new List<ChineseSearchResult>();
            var bases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = _dictionary.Lookup(pair.Key);
                if (entry is null) continue;
                var senses = Senses(entry.translation);
                var score = pair.Value;
                double bestRaw = 0;
                var bestSense = "";
                // “词网同义”/“近义表达”引用只是为了找回该数据行；最终展示
                // 必须来自这一行自己的释义。
                var reason = score > 0 ? "词网同义" : "释义匹配";
                // A sense is exact if its Han characters equal those of the raw input, or, when
                // that input does not end in 的, if its normalized form equals the query.
                var exactSense = senses.FirstOrDefault(sense =>
                    sense.Literal == literalQuery
                    || (!literalQuery.EndsWith('的') && sense.Normalized == query));
                var negatedMention = false;
                var matchedMeaning = false;
                foreach (var variant in variants)
                    foreach (var sense in senses)
                    {
                        var innerStart = sense.Normalized.IndexOf(
                            variant.Text, StringComparison.Ordinal);
                        if (innerStart > 0 && NegativePrefix.IsMatch(
                                sense.Normalized[..innerStart])) negatedMention = true;
                        var senseScore = MeaningScore(sense, variant.Text) * variant.Weight;
                        // An adjective sense loses 90 when the entry reports an English definition
                        // but no adjective definition.
                        if (senseScore > 0 && sense.Pos is "a" or "adj"
                            && entry.HasEnglishDefinition && !entry.HasAdjectiveDefinition)
                            senseScore -= 90;
                        if (senseScore > 0) matchedMeaning = true;
                        if (senseScore > bestRaw) { bestRaw = senseScore; bestSense = sense.Text; }
                        if (senseScore > score) { score = senseScore; bestSense = sense.Text; reason =
                            variant.Direct ? "释义匹配" : "近义表达"; }
                    }
                // A negated mention without any positive sense match is not
                // evidence that this row expresses the queried meaning.
                if (negatedMention && !matchedMeaning) continue;
                // A curated row with no matching sense loses 110; a seed of 1010 at weight 1 drops
                // to 900.
                if (!matchedMeaning && score > 0) score -= 110;
                // Rows below 640 are discarded unless a sense matched exactly.
                if (score < 640 && exactSense is null) continue;
                if (exactSense is not null)
                {
                    bestSense = exactSense.Text;
                    reason = "完全匹配";
                }
                if (bestSense.Length == 0) bestSense = senses.FirstOrDefault()?.Text
                    ?? entry.translation;
                // A Latin run of three or more letters in the input adds 50 to headwords that
                // contain it, ignoring case.
                var phrase = Regex.Match(raw, "[A-Za-z]{3,}").Value;
                var contained = phrase.Length > 0 && entry.word.Contains(
                    phrase, StringComparison.OrdinalIgnoreCase) ? 50 : 0;
                var familiar = Familiarity(entry);
                // An abbreviation may tie on exact Chinese sense, but the base
                // word is usually the primary search candidate.
                if (Regex.IsMatch(entry.translation, @"(?:^|\n)\s*(?:abbr\.|缩写)",
                        RegexOptions.IgnoreCase)) familiar -= 140;
                if (entry.HasHistoricalDefinition) familiar -= 100;
                // Remember the base form of an adjective whose base has no
                // adjective sense, so the two can be compared below.
                var fullBase = entry.exchange.Split('/').FirstOrDefault(value =>
                    value.StartsWith("0:", StringComparison.Ordinal));
                if (fullBase is not null)
                {
                    var baseWord = fullBase[2..];
                    var baseEntry = _dictionary.Lookup(baseWord);
                    if (entry.HasAdjectiveDefinition && baseEntry?.HasAdjectiveDefinition != true)
                        bases[entry.word] = baseWord;
                }
                // The final score adds sense or seed score, familiarity and the Latin bonus.
                results.Add(new(entry.word, entry.translation, bestSense, reason, score + familiar + contained)
                {
                    IsExactMatch = exactSense is not null,
                    Source = entry.source == "local-brief" ? "local-brief" : "ecdict"
                });
            }

            // Non-exact results must score close to the best result; exact
            // sense rows are never dropped because of this.
            var minimum = results.Count == 0 ? 720d
                : Math.Max(720, results.Max(item => item.Score) - 260);
            // Holds each word's highest score, so a base form can be compared to the words derived
            // from it.
            var scores = results
                .GroupBy(item => item.Word, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Max(item => item.Score),
                    StringComparer.OrdinalIgnoreCase);
            var exactWords = results.Where(item => item.IsExactMatch).Select(item => item.Word)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var final = results
                .Where(item => item.IsExactMatch || item.Score >= minimum)
                .Where(item =>
                {
                    // A recorded derived adjective is kept if its base is absent from the results,
                    // is itself the same word, or is not exact while the adjective is exact.
                    if (!bases.TryGetValue(item.Word, out var baseWord)
                        || (item.IsExactMatch && !exactWords.Contains(baseWord))
                        || baseWord.Equals(item.Word, StringComparison.OrdinalIgnoreCase)
                        || !scores.TryGetValue(baseWord, out var baseScore))
                        return true;
                    // Otherwise it is kept only when its base scores more than 60 below it: with
                    // the item at 1000, a base at 930 keeps it and a base at 950 removes it.
                    return baseScore < item.Score - 60;
                })
                .OrderByDescending(item => item.IsExactMatch)
                .ThenByDescending(item => item.IsPreferredSource)
                .ThenByDescending(item => item.Score).ThenBy(item => item.Word.Length)
                .ThenBy(item => item.Word, StringComparer.OrdinalIgnoreCase)
                .DistinctBy(item => item.Word, StringComparer.OrdinalIgnoreCase).ToArray();
            // limit is clamped to 1–120, while Total counts every result that passed the filters.
            return new ChineseSearchPage(raw, final.Take(Math.Clamp(limit, 1, 120)).ToArray(), final.Length);
        }, cancellationToken);

    private sealed class SemanticEntry
    {
        /// <summary>
        /// Property names are lowercase to match the JSON keys; ids recover rows directly, and
        /// equivalents add variant texts at weight 0.94.
        /// </summary>
        public int[] ids { get; set; } = Array.Empty<int>();
        public string[] equivalents { get; set; } = Array.Empty<string>();
    }
    /// <summary>
    /// Direct marks the query itself; a winning sense reached through it is labelled 释义匹配 rather
    /// than 近义表达.
    /// </summary>
    private sealed record QueryVariant(string Text, double Weight, bool Direct);
    private sealed record Sense(string Text, string Normalized, string Literal, bool Specialist, int Order, string Pos);
    /// <summary>
    /// Only the postings stream is closed; the cached load task is left as it is.
    /// </summary>
    public void Dispose() => _postings?.Dispose();
}

/// <summary>
/// One English headword found for a Chinese query. Meaning is the row's own translation; Sense is
/// the line that matched and Reason says how (完全匹配, 释义匹配, 近义表达 or 词网同义).
/// </summary>
public sealed record ChineseSearchResult(string Word, string Meaning, string Sense, string Reason, double Score)
{
    /// <summary>
    /// True when one of the row's senses matched the query exactly; such rows sort first and skip
    /// the score cutoff.
    /// </summary>
    public bool IsExactMatch { get; init; }

    /// <summary>"local-brief" for the curated short definitions, otherwise "ecdict".</summary>
    public string Source { get; init; } = "ecdict";

    /// <summary>Curated short definitions rank above the general ones on an equal match.</summary>
    public bool IsPreferredSource => Source == "local-brief";
}

/// <summary>The shown results of a query; Total counts every result that passed the filters.</summary>
public sealed record ChineseSearchPage(string Query, ChineseSearchResult[] Items, int Total);
