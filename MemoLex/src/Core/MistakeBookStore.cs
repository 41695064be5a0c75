/*
 * Keeps a per-user mistake book of words, keyed by category (spelling or sentence) plus the
 * trimmed word, and saves it as one JSON envelope file holding the items and two timestamps.
 * Members that touch the items first take _gate and call EnsureLoaded. That method reads the file
 * once, migrating old bare-array files and normalizing categories and reasons. RecordWrong raises
 * weight, RecordRight lowers it, and Remove and Clear delete; each change rewrites the whole file
 * through a temp file. The unread state compares LastWrongAt with LastViewedAt, which RecordWrong
 * and MarkViewed keep ordered.
 */
using System.IO;
using System.Text.Json;

namespace MemoLex.Core;

/// <summary>
/// 本地错题本：一次拼写/例句更正 +3（上限99），本次复习当选一次 -1，归零移除。
/// 未读判定用 LastWrongAt/LastViewedAt：有新题、且新题的题时间晚于上次查看时间才算未读。
/// </summary>
public sealed class MistakeBookStore
{
    public const string CategorySpelling = "spelling";
    public const string CategorySentence = "sentence";
    public const int WrongDelta = 3;
    public const int RightDelta = 1;
    public const int MaxWeight = 99;
    /// <summary>
    /// TrimLocked enforces this cap after each RecordWrong.
    /// </summary>
    public const int MaxWords = 1000;
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    /// <summary>权重 → 阶段文本。</summary>
    public static string LevelLabel(int weight)
        => weight >= 6 ? "重点易错" : weight >= 3 ? "待巩固" : "快掌握";

    /// <summary>
    /// 把错题记录解析成可传给 <c>ContextSentenceRunner.StartAsync</c> 的例句队列。
    /// 只要本地库里有对应例句就原样复用（题面保证和弹窗里背过的一致），
    /// 没命中才用旧行的快照字段就地合成一个条目。
    /// 命中条件：先按 ContextItemId 精确匹配（最可靠），回退到 (Word, Sentence) 文本比对
    /// （覆盖"例句库被清空但错题有快照"等场景）；再降级就地合成——保证就算例句库里查不到，
    /// 错题本「背错题」这条强制重做链路也不会因为例句丢失而跳过题面。
    /// </summary>
    public static IReadOnlyList<ContextSentenceItem> BuildSentenceDeck(
        IReadOnlyList<MistakeBookItem> mistakes,
        IReadOnlyList<ContextSentenceItem> savedSentences)
    {
        // Saved sentences are indexed first. For each Id the first sentence wins, and each word's
        // bucket keeps input order.
        if (mistakes.Count == 0) return Array.Empty<ContextSentenceItem>();
        var byId = new Dictionary<string, ContextSentenceItem>(StringComparer.OrdinalIgnoreCase);
        var byWord = new Dictionary<string, List<ContextSentenceItem>>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in savedSentences)
        {
            if (!string.IsNullOrWhiteSpace(s.Id)) byId.TryAdd(s.Id, s);
            if (string.IsNullOrWhiteSpace(s.Word)) continue;
            if (!byWord.TryGetValue(s.Word, out var bucket))
            {
                bucket = new List<ContextSentenceItem>();
                byWord[s.Word] = bucket;
            }
            bucket.Add(s);
        }
        var result = new List<ContextSentenceItem>(mistakes.Count);
        var emittedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 除按 Id 去重外，再按 (Word|Sentence) 的文本去重：
        // 只要目标题面文本（Word+Sentence）已经发过一次就跳过，等价于"同义句不重复"。
        var emittedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in mistakes)
        {
            if (string.IsNullOrWhiteSpace(item.Word)) continue;
            ContextSentenceItem? resolved = null;
            if (!string.IsNullOrWhiteSpace(item.ContextItemId) && byId.TryGetValue(item.ContextItemId!, out var byIdMatch))
                resolved = byIdMatch;
            if (resolved is null && !string.IsNullOrWhiteSpace(item.ContextSentence)
                && byWord.TryGetValue(item.Word, out var sameWordList))
            {
                resolved = sameWordList.FirstOrDefault(s =>
                    string.Equals(s.Sentence.Trim(), item.ContextSentence!.Trim(), StringComparison.OrdinalIgnoreCase));
            }
            if (resolved is null && !string.IsNullOrWhiteSpace(item.ContextSentence))
            {
                // With no item id, the synthesized id is "mistake:" plus the lowercased word, for
                // example "mistake:apple".
                resolved = new ContextSentenceItem(
                    Id: !string.IsNullOrWhiteSpace(item.ContextItemId) ? item.ContextItemId! : "mistake:" + item.Word.Trim().ToLowerInvariant(),
                    Word: item.Word.Trim(),
                    Sentence: item.ContextSentence!.Trim(),
                    Translation: item.ContextTranslation?.Trim() ?? "",
                    Source: "例句错题");
            }
            // This is the last resort when the mistake has no snapshot sentence: the first saved
            // sentence for the same word.
            if (resolved is null && byWord.TryGetValue(item.Word, out var fallbackBucket) && fallbackBucket.Count > 0)
                resolved = fallbackBucket[0];
            // Mistakes that resolve to nothing, or to a blank sentence, are left out of the deck.
            if (resolved is null || string.IsNullOrWhiteSpace(resolved.Sentence)) continue;
            var textKey = resolved.Word.Trim() + "|" + resolved.Sentence.Trim();
            // Both the Id and the text key must be new for the item to be added. An Id is recorded
            // even when its text turns out to be a repeat.
            if (emittedIds.Add(resolved.Id) && emittedKeys.Add(textKey))
                result.Add(resolved);
        }
        return result;
    }

    /// <summary>
    /// Accepts the English constants case-insensitively, or a reason containing the spelling or
    /// sentence keyword, checked in that order, so text containing both maps to spelling. Anything
    /// else gives null, which RecordWrong treats as "ignore" and Get, List and Remove treat as "any
    /// category".
    /// </summary>
    public static string? NormalizeCategory(string? categoryOrReason)
    {
        if (string.IsNullOrWhiteSpace(categoryOrReason)) return null;
        var value = categoryOrReason.Trim();
        if (value.Equals(CategorySpelling, StringComparison.OrdinalIgnoreCase) || value.Contains("拼写"))
            return CategorySpelling;
        if (value.Equals(CategorySentence, StringComparison.OrdinalIgnoreCase) || value.Contains("例句"))
            return CategorySentence;
        return null;
    }

    /// <summary>
    /// Unknown categories fall back to spelling. For example, ("sentence", " apple ") gives
    /// "sentence:apple", and _items compares such keys case-insensitively.
    /// </summary>
    static string KeyOf(string category, string word)
        => (NormalizeCategory(category) ?? CategorySpelling) + ":" + word.Trim();

    readonly object _gate = new();
    /// <summary>
    /// Not readonly because EnsureLoaded and TrimLocked replace the whole dictionary.
    /// </summary>
    Dictionary<string, MistakeBookItem> _items = new(StringComparer.OrdinalIgnoreCase);
    readonly string _path;
    // 有新更正就推进（严格递增）；看过就等于这个值
    DateTimeOffset _lastWrongAt;
    DateTimeOffset _lastViewedAt;
    /// <summary>
    /// The flag is set before the read, so a failed load is not retried.
    /// </summary>
    bool _loaded;

    public MistakeBookStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MemoLex", "mistake-book.json");
    }

    public int Count { get { lock (_gate) { EnsureLoaded(); return _items.Count; } } }

    /// <summary>
    /// 有 ≥1 条新更正，且这批题的时间晚于上次「查看」的时间才算未读；
    /// 已读的题（LastWrongAt ≤ LastViewedAt）永不亮徽章。
    /// </summary>
    public bool HasUnread
    {
        get
        {
            lock (_gate)
            {
                EnsureLoaded();
                return _items.Count > 0 && _lastWrongAt > _lastViewedAt;
            }
        }
    }

    /// <summary>标记「已看」=「对齐」：让 lastViewed 至少追上当前 lastWrong。
    /// 首次为旧版迁移（原本无这两个字段）也走这里——锚到现值，直接基线化。</summary>
    public void MarkViewed()
    {
        lock (_gate)
        {
            EnsureLoaded();
            // 确保对齐后仍至少比 _lastWrongAt 晚 1 tick
            var target = DateTimeOffset.UtcNow;
            // If the clock reads no later than _lastWrongAt, for example because ticks pushed it
            // ahead, the target becomes _lastWrongAt plus one tick, so HasUnread turns false.
            if (target <= _lastWrongAt)
                target = _lastWrongAt.AddTicks(1);
            // 已对齐且无未读就直接跳过写盘
            if (_lastViewedAt >= _lastWrongAt && _lastViewedAt != default) return;
            _lastViewedAt = target;
            // An empty book with no file is not written, so just viewing never creates a file.
            if (_items.Count > 0 || File.Exists(_path)) PersistLocked();
        }
    }

    public int TotalWeight { get { lock (_gate) { EnsureLoaded(); return _items.Values.Sum(i => i.Weight); } } }

    /// <summary>本地 JSON 文件大小（字节）；文件不存在时为 0。</summary>
    public long FileSizeBytes
    {
        get
        {
            lock (_gate)
            {
                // Reads only file metadata and does not load the book.
                try { return File.Exists(_path) ? new FileInfo(_path).Length : 0; }
                catch (IOException) { return 0; }
                catch (UnauthorizedAccessException) { return 0; }
            }
        }
    }

    /// <summary>
    /// Without a category, the spelling entry is preferred over the sentence entry for the same
    /// word.
    /// </summary>
    public MistakeBookItem? Get(string word, string? category = null)
    {
        if (string.IsNullOrWhiteSpace(word)) return null;
        var key = word.Trim();
        var cat = NormalizeCategory(category);
        lock (_gate)
        {
            EnsureLoaded();
            if (cat != null)
                return _items.TryGetValue(KeyOf(cat, key), out var match) ? match : null;
            if (_items.TryGetValue(KeyOf(CategorySpelling, key), out var spelling)) return spelling;
            if (_items.TryGetValue(KeyOf(CategorySentence, key), out var sentence)) return sentence;
            return null;
        }
    }

    /// <summary>
    /// Order is heaviest first, then most recently updated, then word alphabetically.
    /// </summary>
    public IReadOnlyList<MistakeBookItem> List(string? category = null)
    {
        var cat = NormalizeCategory(category);
        lock (_gate)
        {
            EnsureLoaded();
            IEnumerable<MistakeBookItem> q = _items.Values;
            if (cat != null) q = q.Where(i => string.Equals(i.Category, cat, StringComparison.OrdinalIgnoreCase));
            return q.OrderByDescending(i => i.Weight)
                .ThenByDescending(i => i.UpdatedAt)
                .ThenBy(i => i.Word, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>
    /// 按权重随机抽词（权重越高越容易被抽中），可选只在给定词集内选择、限制数量。
    /// 用于把「本轮全部题目」转成「本轮强制重做」的练习范围。
    /// </summary>
    public IReadOnlyList<string> PickWeightedRandom(IReadOnlyList<string>? filterWords = null, int maxCount = 0, string? category = null)
    {
        // A word present in both categories is returned once, at its first drawn position.
        var picked = PickWeightedRandomItems(category, filterWords, maxCount);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>(picked.Count);
        foreach (var item in picked)
            if (seen.Add(item.Word)) result.Add(item.Word);
        return result;
    }

    /// <summary>
    /// 同 PickWeightedRandom 采样逻辑，但先按 category 过滤，返回带分类的条目。
    /// </summary>
    public IReadOnlyList<MistakeBookItem> PickWeightedRandomItems(
        string? category = null,
        IReadOnlyList<string>? filterWords = null,
        int maxCount = 0)
    {
        // A null or empty filter means no filter. Filter words are trimmed and compared
        // case-insensitively.
        var cat = NormalizeCategory(category);
        lock (_gate)
        {
            EnsureLoaded();
            IEnumerable<MistakeBookItem> q = _items.Values;
            if (cat != null) q = q.Where(i => string.Equals(i.Category, cat, StringComparison.OrdinalIgnoreCase));
            if (filterWords is { Count: > 0 })
            {
                var set = new HashSet<string>(filterWords.Select(w => w.Trim()), StringComparer.OrdinalIgnoreCase);
                q = q.Where(i => set.Contains(i.Word));
            }

            var pool = q.ToList();
            if (pool.Count == 0) return Array.Empty<MistakeBookItem>();

            var picked = pool
                .Select(item =>
                {
                    // Weighted sampling without replacement: each item gets the key u^(1/w), and
                    // the highest keys come first. With u = 0.5, weight 9 scores about 0.926
                    // against 0.5 for weight 1. The floor of 1e-9 avoids u = 0, and weights below
                    // 1 count as 1. The whole pool is ordered, so maxCount 0 returns every item.
                    var u = Math.Max(1e-9, Random.Shared.NextDouble());
                    var weight = Math.Max(1, item.Weight);
                    var score = Math.Pow(u, 1.0 / weight);
                    return (item, score);
                })
                .OrderByDescending(x => x.score)
                .Select(x => x.item);

            return maxCount > 0 ? picked.Take(maxCount).ToArray() : picked.ToArray();
        }
    }

    /// <summary>一次「更正」+3 / 类别；返回更正后的条目。reason 对拼写 = 拼写错误，对例句 = 例句填空。</summary>
    public MistakeBookItem? RecordWrong(
        string word,
        string reason = "拼写错误",
        string? wrongInput = null,
        string? contextSentence = null,
        string? contextTranslation = null,
        string? contextItemId = null)
    {
        // The word must be 1 to 100 characters after trimming or an ArgumentException is thrown. A
        // reason that normalizes to no category returns null with no change. Snapshots are cut:
        // wrong input to 100 characters, a 700-character sentence to 597 plus "…", and the
        // translation to 397 plus "…".
        var key = (word ?? "").Trim();
        if (key.Length is < 1 or > 100) throw new ArgumentException("请输入有效单词。", nameof(word));
        var category = NormalizeCategory(reason);
        if (category == null) return null;
        var normalizedReason = category == CategorySentence ? "例句填空" : "拼写错误";
        var input = string.IsNullOrWhiteSpace(wrongInput) ? null : wrongInput.Trim();
        if (input != null && input.Length > 100) input = input[..100];
        var sentence = string.IsNullOrWhiteSpace(contextSentence) ? null : contextSentence.Trim();
        if (sentence != null && sentence.Length > 600) sentence = sentence[..597] + "…";
        var translation = string.IsNullOrWhiteSpace(contextTranslation) ? null : contextTranslation.Trim();
        if (translation != null && translation.Length > 400) translation = translation[..397] + "…";
        var itemId = string.IsNullOrWhiteSpace(contextItemId) ? null : contextItemId.Trim();

        var itemKey = KeyOf(category, key);
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            EnsureLoaded();
            MistakeBookItem item;
            if (_items.TryGetValue(itemKey, out var cur))
            {
                // Weight starts from max(0, current) plus WrongDelta, capped at MaxWeight, so 98
                // becomes 99. Snapshot fields only replace older values when new ones were
                // supplied.
                item = cur with
                {
                    Category = category,
                    Weight = Math.Min(MaxWeight, Math.Max(0, cur.Weight) + WrongDelta),
                    WrongCount = cur.WrongCount + 1,
                    LastReason = normalizedReason,
                    LastWrongInput = input ?? cur.LastWrongInput,
                    ContextSentence = sentence ?? cur.ContextSentence,
                    ContextTranslation = translation ?? cur.ContextTranslation,
                    ContextItemId = itemId ?? cur.ContextItemId,
                    UpdatedAt = now
                };
            }
            else
            {
                item = new MistakeBookItem(key, WrongDelta, 1, 0, normalizedReason, input, sentence, translation, now, now, category, itemId);
            }
            // 存的是每个条目的 UpdatedAt（真实记录更正时刻），排序用它。
            // 不变量：_lastWrongAt 必须保持严格递增（记录新条目时牢牢推进），哪怕系统时钟不向前走。
            _items[itemKey] = item;
            _lastWrongAt = now >= _lastWrongAt ? now : _lastWrongAt.AddTicks(1);
            // Also keeps _lastWrongAt above _lastViewedAt, so a new mistake always shows as unread
            // even if the clock went back after MarkViewed.
            if (_lastWrongAt <= _lastViewedAt) _lastWrongAt = _lastViewedAt.AddTicks(1);
            // Trimming happens before the write, so the saved file never holds more than MaxWords
            // items.
            TrimLocked();
            PersistLocked();
            return item;
        }
    }

    /// <summary>本次复习答对一次 -1，归零移除（本轮任何词都可调用，未在错题本则忽略）。</summary>
    public MistakeRightResult RecordRight(string word, string? category = null)
    {
        // Unlike RecordWrong, a null or unknown category means spelling. A weight of 1 drops to 0,
        // which removes the entry.
        if (string.IsNullOrWhiteSpace(word)) return new MistakeRightResult(false, 0, false);
        var key = word.Trim();
        var itemKey = KeyOf(NormalizeCategory(category) ?? CategorySpelling, key);
        lock (_gate)
        {
            EnsureLoaded();
            if (!_items.TryGetValue(itemKey, out var cur)) return new MistakeRightResult(false, 0, false);
            var next = cur.Weight - RightDelta;
            if (next <= 0)
            {
                _items.Remove(itemKey);
                PersistLocked();
                return new MistakeRightResult(true, 0, true);
            }
            _items[itemKey] = cur with { Weight = next, RightCount = cur.RightCount + 1, UpdatedAt = DateTimeOffset.UtcNow };
            // 删除/新增集合不算「已看」：_lastViewedAt 保持不变
            PersistLocked();
            return new MistakeRightResult(true, next, false);
        }
    }

    /// <summary>
    /// Without a category, both keys are removed. The non-short-circuit | makes sure the second
    /// Remove runs too.
    /// </summary>
    public bool Remove(string word, string? category = null)
    {
        if (string.IsNullOrWhiteSpace(word)) return false;
        var key = word.Trim();
        var cat = NormalizeCategory(category);
        lock (_gate)
        {
            EnsureLoaded();
            bool removed;
            if (cat != null)
                removed = _items.Remove(KeyOf(cat, key));
            else
                removed = _items.Remove(KeyOf(CategorySpelling, key)) | _items.Remove(KeyOf(CategorySentence, key));
            if (removed)
                // 删除只改集合不改「题时间戳」：_lastViewedAt 不动
                PersistLocked();
            return removed;
        }
    }

    /// <summary>清空错题本；返回清空前的条目数。</summary>
    public int Clear()
    {
        lock (_gate)
        {
            EnsureLoaded();
            var n = _items.Count;
            _items.Clear();
            _lastWrongAt = default;
            // With _lastWrongAt reset and viewed set to now, HasUnread is false. The file is
            // deleted rather than written empty, and _loaded stays true, so nothing is reloaded.
            _lastViewedAt = DateTimeOffset.UtcNow;
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return n;
        }
    }

    /// <summary>
    /// Keeps the MaxWords heaviest items, newer first on ties. A fresh item has the newest
    /// UpdatedAt, so it only drops out if MaxWords items are heavier.
    /// </summary>
    void TrimLocked()
    {
        if (_items.Count <= MaxWords) return;
        _items = _items.OrderByDescending(kv => kv.Value.Weight)
            .ThenByDescending(kv => kv.Value.UpdatedAt)
            .Take(MaxWords)
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
    }

    void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(_path)) return;
            var json = File.ReadAllText(_path).TrimStart();
            if (json.Length == 0) return;
            List<MistakeBookItem>? rows;
            // An object is the envelope with timestamps; anything else is read as the old bare
            // item array.
            if (json[0] == '{')
            {
                var env = JsonSerializer.Deserialize<MistakeBookEnvelope>(json, JsonOptions);
                if (env != null) { _lastWrongAt = env.LastWrongAt; _lastViewedAt = env.LastViewedAt; }
                rows = env?.Items?.ToList();
            }
            else
            {
                // 旧版是裸数组
                rows = JsonSerializer.Deserialize<List<MistakeBookItem>>(json, JsonOptions);
            }
            if (rows == null) return;
            _items = new Dictionary<string, MistakeBookItem>(StringComparer.OrdinalIgnoreCase);
            var migratedCategoryOrReason = false;
            foreach (var row in rows)
            {
                // Rows with no word or a non-positive weight are dropped and flagged, so the
                // cleaned file is written back.
                if (row == null || string.IsNullOrWhiteSpace(row.Word) || row.Weight <= 0)
                {
                    migratedCategoryOrReason = true;
                    continue;
                }
                // Category comes from Category, then from LastReason, so an old row without a
                // category but with a spelling reason maps to spelling.
                var normalizedCat = NormalizeCategory(row.Category) ?? NormalizeCategory(row.LastReason);
                if (normalizedCat == null)
                {
                    migratedCategoryOrReason = true;
                    continue;
                }
                var normalizedReason = normalizedCat == CategorySentence ? "例句填空" : "拼写错误";
                var normalized = row with { Word = row.Word.Trim(), Category = normalizedCat, LastReason = normalizedReason };
                if (!string.Equals(row.Category, normalizedCat, StringComparison.Ordinal) || row.LastReason != normalizedReason)
                    migratedCategoryOrReason = true;
                // Later rows with the same key overwrite earlier ones.
                _items[KeyOf(normalizedCat, normalized.Word)] = normalized;
            }
            if (_items.Count > 0)
            {
                // Files without a LastWrongAt take the newest item's UpdatedAt, or now when that
                // is unset, so existing items start out unread until MarkViewed.
                if (_lastWrongAt == default)
                    _lastWrongAt = _items.Values.Max(i => i.UpdatedAt) is var m && m != default
                        ? m
                        : DateTimeOffset.UtcNow;
            }
            if (migratedCategoryOrReason) PersistLocked();
        }
        catch (IOException) { _items = new(StringComparer.OrdinalIgnoreCase); }
        catch (UnauthorizedAccessException) { _items = new(StringComparer.OrdinalIgnoreCase); }
        catch (JsonException) { _items = new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Must be called under _gate. It writes a uniquely named temp file next to the target and
    /// moves it over with overwrite, so the target is replaced whole. I/O and permission errors are
    /// ignored, which leaves memory ahead of disk.
    /// </summary>
    void PersistLocked()
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tempPath = _path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            var env = new MistakeBookEnvelope(_lastWrongAt, _lastViewedAt, _items.Values.ToArray());
            File.WriteAllText(tempPath, JsonSerializer.Serialize(env, JsonOptions));
            File.Move(tempPath, _path, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Serialized with JsonOptions, so the property names are written in camelCase.
    /// </summary>
    private sealed record MistakeBookEnvelope(DateTimeOffset LastWrongAt, DateTimeOffset LastViewedAt, MistakeBookItem[] Items);
}
