/*
 * Keeps a capped, newest-first list of sentences saved for words in a JSON file, loaded on first
 * access and rewritten in full after every change. Every public member takes the same lock and
 * calls EnsureLoaded before touching the list, so once a read succeeds later calls are served from
 * memory. Save, Remove and RecordReview change the in-memory list and then call PersistLocked. An
 * entry is identified by its word, ignoring case, together with its sentence after whitespace is
 * collapsed.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MemoLex.Core;

public sealed class ContextSentenceStore(string? path = null)
{
    /// <summary>
    /// Caps the stored entries: Save drops the oldest ones past this count, and loading keeps only
    /// the file's first 500. Save also reuses it as the translation length limit.
    /// </summary>
    public const int MaxItems = 500;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    /// <summary>
    /// A null path falls back to context-sentences.json in a MemoLex folder under the local
    /// application data directory.
    /// </summary>
    private readonly string _path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MemoLex", "context-sentences.json");
    private readonly object _gate = new();
    /// <summary>
    /// Kept newest first because Save always inserts at index 0, so FirstOrDefault in
    /// FindLatestForWord yields the most recent entry for a word.
    /// </summary>
    private List<ContextSentenceItem> _items = [];
    /// <summary>
    /// PersistLocked refuses to write while this is false.
    /// </summary>
    private bool _loaded;

    public int Count { get { lock (_gate) { EnsureLoaded(); return _items.Count; } } }

    /// <summary>按保存时间倒序返回；传入单词时只查询该词的完整原句。</summary>
    public IReadOnlyList<ContextSentenceItem> List(string? word = null)
    {
        lock (_gate)
        {
            EnsureLoaded();
            if (string.IsNullOrWhiteSpace(word)) return _items.ToArray();
            var target = word.Trim();
            // Matching ignores case, so "Run" and "run" return the same entries. ToArray hands
            // back a copy, so later changes do not show through the returned list.
            return _items.Where(item => item.Word.Equals(target, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
    }

    public ContextSentenceItem? FindLatestForWord(string? word)
    {
        if (string.IsNullOrWhiteSpace(word)) return null;
        lock (_gate)
        {
            EnsureLoaded();
            var target = word.Trim();
            return _items.FirstOrDefault(item => item.Word.Equals(target, StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool Contains(string word, string sentence)
    {
        if (string.IsNullOrWhiteSpace(word) || string.IsNullOrWhiteSpace(sentence)) return false;
        var w = word.Trim();
        // The key is built once outside the lock. Stored sentences are normalized on every
        // comparison because entries read from the file were never cleaned.
        var s = NormalizeSentenceKey(sentence);
        lock (_gate)
        {
            EnsureLoaded();
            return _items.Any(item => item.Word.Equals(w, StringComparison.OrdinalIgnoreCase) &&
                NormalizeSentenceKey(item.Sentence).Equals(s, StringComparison.OrdinalIgnoreCase));
        }
    }

    public ContextSentenceItem Save(string word, string sentence, string translation = "",
        string source = "查词保存", string? matchedForm = null)
    {
        var cleanWord = word.Trim();
        // Runs of whitespace, newlines and tabs included, become one space, so "a\n  b" is stored
        // as "a b". The length limits are checked after this collapsing.
        var cleanSentence = Regex.Replace(sentence.Trim(), @"\s+", " ");
        // The word must be 1 to 100 characters after trimming, and the sentence 3 to 600 after
        // collapsing. Both checks throw the same message.
        if (cleanWord.Length is < 1 or > 100) throw new ArgumentException("单词或原句内容无效。");

        if (cleanSentence.Length is < 3 or > 600) throw new ArgumentException("单词或原句内容无效。");
        var cleanTranslation = Regex.Replace((translation ?? "").Trim(), @"\s+", " ");
        // A translation longer than 500 characters keeps its first 497 and gains an ellipsis,
        // giving 498 characters.
        if (cleanTranslation.Length > MaxItems) cleanTranslation = cleanTranslation[..(MaxItems - 3)] + "…";

        var cleanSource = string.IsNullOrWhiteSpace(source) ? "查词保存" : source.Trim();
        var cleanMatched = string.IsNullOrWhiteSpace(matchedForm) ? null : matchedForm.Trim();
        lock (_gate)
        {
            EnsureLoaded();
            var key = NormalizeSentenceKey(cleanSentence);
            var index = _items.FindIndex(item => item.Word.Equals(cleanWord, StringComparison.OrdinalIgnoreCase) &&
                NormalizeSentenceKey(item.Sentence).Equals(key, StringComparison.OrdinalIgnoreCase));
            ContextSentenceItem saved;
            if (index >= 0)
            {
                var existing = _items[index];
                // The existing entry keeps its Id, Word, ReviewCount and LastReviewedAt. An empty
                // translation or a null matched form keeps the old value instead of clearing it.
                saved = existing with
                {
                    Sentence = cleanSentence,
                    Translation = cleanTranslation.Length > 0 ? cleanTranslation : existing.Translation,
                    Source = cleanSource,
                    MatchedForm = cleanMatched ?? existing.MatchedForm,
                    SavedAt = DateTimeOffset.UtcNow,
                };
                // Moving the entry to the front keeps the newest-first order. The count does not
                // change, so no trimming is needed.
                _items.RemoveAt(index);
                _items.Insert(0, saved);
            }
            else
            {
                // The new Id is the first 12 hex characters of a GUID. The review count starts at
                // 0, with no review time.
                saved = new ContextSentenceItem(Guid.NewGuid().ToString("N")[..12],
                    cleanWord, cleanSentence, cleanTranslation, cleanSource, cleanMatched, DateTimeOffset.UtcNow, 0, null);
                _items.Insert(0, saved);
                // Trimming from the end drops the oldest entries: with 500 stored, the next new
                // save removes the last one.
                if (_items.Count > MaxItems) _items.RemoveRange(MaxItems, _items.Count - MaxItems);
            }
            // Write failures are swallowed, so the returned entry may exist only in memory.
            PersistLocked();
            return saved;
        }
    }

    public bool Remove(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        lock (_gate)
        {
            EnsureLoaded();
            // Ids are compared after trimming and ignoring case. Every entry with a matching Id is
            // removed.
            var removed = _items.RemoveAll(item => item.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));
            if (removed > 0) PersistLocked();
            return removed > 0;
        }
    }

    public ContextSentenceItem? RecordReview(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (_gate)
        {
            EnsureLoaded();
            var index = _items.FindIndex(item => item.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0) return null;
            // The record is replaced by a copy at the same index, so reviewing an entry does not
            // move it in the newest-first order.
            var updated = _items[index] with { ReviewCount = _items[index].ReviewCount + 1, LastReviewedAt = DateTimeOffset.UtcNow };
            _items[index] = updated;
            PersistLocked();
            return updated;
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set only once the file has been read or found missing. A file that cannot be
        // read is retried on the next access, and nothing is written over it meanwhile.
        try
        {
            if (!File.Exists(_path)) { _loaded = true; return; }
            var loaded = JsonSerializer.Deserialize<List<ContextSentenceItem>>(File.ReadAllText(_path), JsonOptions);
            _loaded = true;
            if (loaded is null) return;
            // Entries missing an Id, Word or Sentence are dropped before the first 500 are kept.
            // The file is not rewritten until the next change.
            _items = loaded.Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Id) &&
                    !string.IsNullOrWhiteSpace(item.Word) && !string.IsNullOrWhiteSpace(item.Sentence))
                .Take(MaxItems).ToList();
        }
        catch (JsonException)
        {
            _items = [];
            // An unparsable file is copied aside before the store starts empty.
            try
            {
                // The backup name is the path plus eight GUID hex characters and ".bad". Overwrite
                // is false, so an existing backup file is never replaced.
                File.Copy(_path, _path + "." + Guid.NewGuid().ToString("N")[..8] + ".bad", false);
                _loaded = true;
            }
            catch (Exception copyEx) when (copyEx is IOException or UnauthorizedAccessException)
            {
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _items = [];
        }
    }

    private void PersistLocked()
    {
        // Without this check, the empty list left by a failed read would be written over the file
        // that could not be read.
        if (!_loaded) return;
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // The full JSON goes to a uniquely named temporary file first, so a failed write
            // leaves the previous file untouched instead of truncated.
            var temporary = _path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_items, JsonOptions));
            File.Move(temporary, _path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 单机存储失败不应打断查词主流程。
        }
    }

    /// <summary>
    /// Applies the same collapsing as Save, so stored and incoming sentences compare on equal
    /// terms.
    /// </summary>
    private static string NormalizeSentenceKey(string sentence) => Regex.Replace(sentence.Trim(), @"\s+", " ");
}
