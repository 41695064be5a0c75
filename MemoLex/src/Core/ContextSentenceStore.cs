/*
 * Keeps a capped list of saved example sentences per word in memory and mirrors it to one JSON
 * file on local disk; saves and edits move the item they touch to the front. Every public method
 * takes the same lock and calls EnsureLoaded, which reads the file on first use. Mutations end
 * with PersistLocked, which writes a temporary file and moves it over the target. Items are scoped
 * by AccountKey: unscoped items are visible to any caller, and scoped ones only to the matching
 * account. Save, SaveEdit and MergeCloud deduplicate by word plus whitespace-normalized sentence,
 * and SaveEdit and MergeCloud also reconcile cloud ids with local items.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MemoLex.Core;

/// <summary>
/// Fully offline personal contextual sentence collection. All mutations happen in memory and are
/// written through to a single atomic JSON file. No lookup, review, save, or remove action ever
/// performs a network request.
/// </summary>
public sealed class ContextSentenceStore
{
    /// <summary>
    /// The cap applies both when loading (Take) and after inserts (TrimCapacityLocked); items past
    /// index 799 are dropped, so entries at the tail of the list go first.
    /// </summary>
    public const int MaxItems = 800;
    /// <summary>
    /// Web defaults write camelCase property names and match properties case-insensitively on read;
    /// indentation is off to keep the file compact.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private readonly string _path;
    /// <summary>
    /// Guards _items and _loaded. Every public member that touches either takes it, and
    /// EnsureLoaded and the private *Locked helpers assume it is already held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Order is meaningful: index 0 is the front, where Save and SaveEdit place the item they
    /// touch, and FindLatestForWord returns the first match in this order.
    /// </summary>
    private List<ContextSentenceItem> _items = new();
    /// <summary>
    /// Stays false until the file is read, found missing, or copied aside as unparsable, and Clear
    /// also sets it; while it is false, PersistLocked writes nothing.
    /// </summary>
    private bool _loaded;

    public ContextSentenceStore(string? path = null)
    {
        // Without an explicit path, the file lives in a MemoLex folder under the per-user local
        // application data folder.
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MemoLex",
            "context-sentences.json");
    }

    /// <summary>All items regardless of account.</summary>
    public int Count => CountForAccount(null, includeAllAccounts: true);

    /// <summary>Items visible for the given account scope.</summary>
    /// <param name="accountKey">Active account scope, or null for unscoped library.</param>
    /// <param name="includeAllAccounts">When true, counts everything.</param>
    public int CountForAccount(string? accountKey, bool includeAllAccounts = false)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // The all-accounts branch skips the visibility filter; this is the branch Count uses.
            if (includeAllAccounts)
            {
                return _items.Count;
            }

            return _items.Count(item => IsVisibleTo(item, accountKey));
        }
    }

    public long FileSizeBytes
    {
        get
        {
            lock (_gate)
            {
                try
                {
                    // Reports 0 both when the file does not exist and when its size cannot be
                    // read, so callers cannot tell a missing file from an inaccessible one.
                    return File.Exists(_path) ? new FileInfo(_path).Length : 0L;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    return 0L;
                }
            }
        }
    }

    public int Clear()
    {
        lock (_gate)
        {
            // Clearing marks the store loaded, so a file whose deletion fails is never lazily read
            // back into memory afterwards.
            EnsureLoaded();
            // The returned count is of in-memory items, taken before clearing, and it is returned
            // even if deleting the file fails below.
            var removed = _items.Count;
            _items.Clear();
            _loaded = true;
            try
            {
                // A deletion failure is swallowed; because the store is already marked loaded, the
                // next write replaces the file with the empty list.
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
            return removed;
        }
    }

    public ContextSentenceItem? FindById(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        lock (_gate)
        {
            EnsureLoaded();
            // Ids match case-insensitively after trimming the argument, and the first match is
            // returned.
            return _items.FirstOrDefault(item => item.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    public IReadOnlyList<ContextSentenceItem> List(string? word = null, string? accountKey = null, bool includeAllAccounts = false)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // Without includeAllAccounts, an account sees unscoped items plus its own, and a blank
            // accountKey sees only unscoped items.
            IEnumerable<ContextSentenceItem> query =
                includeAllAccounts ? _items : _items.Where(item => IsVisibleTo(item, accountKey));
            if (string.IsNullOrWhiteSpace(word))
            {
                // A blank word returns every visible item; ToArray copies, so callers get a
                // snapshot that later mutations do not change.
                return query.ToArray();
            }

            var target = word.Trim();
            return query
                .Where(item => item.Word.Equals(target, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }

    /// <summary>Newest saved item for a word (for lookup-panel prefill).</summary>
    public ContextSentenceItem? FindLatestForWord(string? word, string? accountKey = null)
    {
        if (string.IsNullOrWhiteSpace(word))
        {
            return null;
        }

        lock (_gate)
        {
            EnsureLoaded();
            var target = word.Trim();
            // Returns the first match in list order. Save and SaveEdit move the touched item to
            // index 0, so a sentence that was just saved is found first.
            return _items.FirstOrDefault(item =>
                IsVisibleTo(item, accountKey) && item.Word.Equals(target, StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool Contains(string? word, string? sentence, string? accountKey = null)
    {
        if (string.IsNullOrWhiteSpace(word) || string.IsNullOrWhiteSpace(sentence))
        {
            return false;
        }

        var w = word.Trim();
        // Sentences compare after trimming and collapsing whitespace runs, then
        // case-insensitively, so "Run  fast." and "run fast." count as the same sentence for this
        // word.
        var s = NormalizeSentenceKey(sentence);
        lock (_gate)
        {
            EnsureLoaded();
            return _items.Any(item =>
                IsVisibleTo(item, accountKey) && item.Word.Equals(w, StringComparison.OrdinalIgnoreCase) &&
                NormalizeSentenceKey(item.Sentence).Equals(s, StringComparison.OrdinalIgnoreCase));
        }
    }

    public ContextSentenceItem Save(
        string word,
        string sentence,
        string? translation = "",
        string? source = "查词保存",
        string? matchedForm = null,
        string? accountKey = null,
        IReadOnlyList<string>? tags = null)
    {
        // Cleaning runs outside the lock. CleanWord and CleanSentence throw ArgumentException on
        // out-of-range input, and in that case nothing is changed.
        var cleanWord = CleanWord(word);
        var cleanSentence = CleanSentence(sentence);
        var cleanTranslation = CleanTranslation(translation);
        var cleanSource = CleanSource(source, "查词保存");
        var cleanMatched = string.IsNullOrWhiteSpace(matchedForm) ? null : matchedForm.Trim();
        var cleanTags = CleanTags(tags);
        lock (_gate)
        {
            EnsureLoaded();
            var normalized = NormalizeSentenceKey(cleanSentence);
            // The deduplication key is word (case-insensitive) plus normalized sentence, limited
            // to items this account can see, so an item scoped to another account is never updated
            // here.
            var existingIndex = _items.FindIndex(item =>
                IsVisibleTo(item, accountKey) && item.Word.Equals(cleanWord, StringComparison.OrdinalIgnoreCase) &&
                NormalizeSentenceKey(item.Sentence).Equals(normalized, StringComparison.OrdinalIgnoreCase));
            ContextSentenceItem saved;
            if (existingIndex >= 0)
            {
                var existing = _items[existingIndex];
                // The update keeps the existing Id, review data, cloud link and account. An empty
                // translation, a missing matched form or an empty tag list leaves the stored value
                // in place instead of clearing it.
                saved = existing with
                {
                    Sentence = cleanSentence,
                    Translation = cleanTranslation.Length > 0 ? cleanTranslation : existing.Translation,
                    Source = cleanSource,
                    MatchedForm = cleanMatched ?? existing.MatchedForm,
                    Tags = cleanTags.Count > 0 ? cleanTags : existing.Tags,
                    SavedAt = DateTimeOffset.UtcNow
                };
                // Removing and reinserting moves the item to the front; the count does not change,
                // so this branch needs no trim.
                _items.RemoveAt(existingIndex);
                _items.Insert(0, saved);
            }
            else
            {
                // A new id is the first 12 hex characters of a GUID in "N" format. New items from
                // Save are always unscoped and local, whatever accountKey was passed.
                saved = new ContextSentenceItem(
                    Guid.NewGuid().ToString("N")[..12],
                    cleanWord,
                    cleanSentence,
                    cleanTranslation,
                    cleanSource,
                    cleanMatched,
                    DateTimeOffset.UtcNow,
                    0,
                    null,
                    CloudId: null,
                    Origin: "local",
                    AccountKey: null,
                    Tags: cleanTags.Count > 0 ? cleanTags : null);
                _items.Insert(0, saved);
                // Trimming after the insert at index 0 drops the tail item once the list exceeds
                // 800.
                TrimCapacityLocked();
            }

            // PersistLocked swallows I/O failures, so the returned item reflects memory even when
            // the file was not written.
            PersistLocked();
            return saved;
        }
    }

    /// <summary>
    /// Persists explicit edit-form changes. Unlike <see cref="Save"/>, empty translation clears
    /// stored text. Matches by id or by an actual item's CloudId.
    /// </summary>
    public ContextSentenceItem SaveEdit(
        string? id,
        string word,
        string sentence,
        string? translation = "",
        string? source = "自建例句",
        IReadOnlyList<string>? tags = null,
        string? cloudId = null,
        string? origin = null,
        string? accountKey = null,
        string? matchedForm = null)
    {
        var cleanWord = CleanWord(word);
        var cleanSentence = CleanSentence(sentence);
        var cleanTranslation = CleanTranslation(translation);
        var cleanSource = CleanSource(source, "自建例句");
        var cleanTags = CleanTags(tags);
        var cleanCloudId = string.IsNullOrWhiteSpace(cloudId) ? null : cloudId.Trim();
        var cleanAccountKey = string.IsNullOrWhiteSpace(accountKey) ? null : accountKey.Trim();
        // Origin "cloud" is accepted only together with a non-blank cloudId; any other combination
        // becomes "local".
        var resolvedOrigin = string.Equals(origin, "cloud", StringComparison.OrdinalIgnoreCase) && cleanCloudId != null
            ? "cloud"
            : "local";

        lock (_gate)
        {
            EnsureLoaded();
            // The id lookup runs first. The CloudId fallback runs only when both a cloud id and an
            // account are supplied, and it needs an exact ordinal match on both.
            var index = !string.IsNullOrWhiteSpace(id)
                ? _items.FindIndex(item => item.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))
                : -1;
            if (index < 0 && cleanCloudId != null && cleanAccountKey != null)
            {
                index = _items.FindIndex(item =>
                    item.AccountKey == cleanAccountKey &&
                    string.Equals(item.CloudId, cleanCloudId, StringComparison.Ordinal));
            }

            ContextSentenceItem saved;
            if (index >= 0)
            {
                var existing = _items[index];
                // Example: editing an item with CloudId "c1" and AccountKey "a", passing
                // accountKey "a" and no cloudId, keeps "c1" and account "a" but makes the origin
                // local, since resolvedOrigin needs a passed cloudId. Passing another or no
                // account gives null cloud id and account.
                var liveCloudId = cleanCloudId ?? (existing.AccountKey == cleanAccountKey ? existing.CloudId : null);
                var liveAccount = liveCloudId != null
                    ? (cleanAccountKey ?? existing.AccountKey)
                    : null;
                var liveOrigin = resolvedOrigin == "cloud" && liveCloudId != null ? "cloud" : "local";
                // An explicit matchedForm wins. Otherwise the old one is kept only if
                // ContextSentenceHelper.ContainsWord still finds it in the edited sentence; if
                // not, it is cleared.
                var liveMatched = !string.IsNullOrWhiteSpace(matchedForm)
                    ? matchedForm.Trim()
                    : existing.MatchedForm != null && ContextSentenceHelper.ContainsWord(cleanSentence, existing.MatchedForm)
                        ? existing.MatchedForm
                        : null;
                // Unlike Save, every edited field is overwritten, so an empty translation or tag
                // list clears the stored value. Id, ReviewCount and LastReviewedAt carry over.
                saved = existing with
                {
                    Word = cleanWord,
                    Sentence = cleanSentence,
                    Translation = cleanTranslation,
                    Source = cleanSource,
                    MatchedForm = liveMatched,
                    SavedAt = DateTimeOffset.UtcNow,
                    CloudId = liveCloudId,
                    Origin = liveOrigin,
                    AccountKey = liveAccount,
                    Tags = cleanTags.Count > 0 ? cleanTags : null
                };
                _items.RemoveAt(index);
                _items.Insert(0, saved);
            }
            else
            {
                // An unmatched edit with a cloud id gets the id "cloud:" plus that id, the same
                // form MergeCloud gives new cloud items, and is scoped to the supplied account.
                // Without a cloud id it becomes an unscoped item with a 12-character GUID prefix
                // as its id.
                var newId = cleanCloudId != null ? "cloud:" + cleanCloudId : Guid.NewGuid().ToString("N")[..12];
                var account = cleanCloudId != null ? cleanAccountKey : null;
                saved = new ContextSentenceItem(
                    newId,
                    cleanWord,
                    cleanSentence,
                    cleanTranslation,
                    cleanSource,
                    string.IsNullOrWhiteSpace(matchedForm) ? null : matchedForm.Trim(),
                    DateTimeOffset.UtcNow,
                    0,
                    null,
                    cleanCloudId,
                    resolvedOrigin,
                    account,
                    cleanTags.Count > 0 ? cleanTags : null);
                _items.Insert(0, saved);
            }

            // keep unique word+sentence per account
            var key = NormalizeSentenceKey(saved.Sentence);
            // Removes other items with the same word and normalized sentence that are visible to
            // the saved item's scope. Only items with no cloud id, or with the saved one, are
            // removed; an item linked to a different cloud id stays as a separate entry.
            _items.RemoveAll(item =>
                !item.Id.Equals(saved.Id, StringComparison.OrdinalIgnoreCase) &&
                IsVisibleTo(item, saved.AccountKey ?? cleanAccountKey) &&
                item.Word.Equals(saved.Word, StringComparison.OrdinalIgnoreCase) &&
                NormalizeSentenceKey(item.Sentence).Equals(key, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(item.CloudId) || string.Equals(item.CloudId, saved.CloudId, StringComparison.Ordinal)));

            // Trimming runs after deduplication, so removed duplicates free room before the tail
            // is cut.
            TrimCapacityLocked();
            PersistLocked();
            return saved;
        }
    }

    /// <summary>
    /// Merges cloud phrases for the given word into the local library, keeping items with
    /// unsynced local edits and matching unscoped local items by sentence.
    /// </summary>
    public IReadOnlyList<ContextSentenceItem> MergeCloud(
        string word,
        IReadOnlyList<CloudPhraseRecord> cloudPhrases,
        string accountKey)
    {
        if (string.IsNullOrWhiteSpace(word) || string.IsNullOrWhiteSpace(accountKey))
        {
            // Blank input skips merging and returns List instead; with a blank word, that is every
            // item visible to accountKey.
            return List(word, accountKey);
        }

        var cleanWord = word.Trim();
        var cleanAccount = accountKey.Trim();
        lock (_gate)
        {
            EnsureLoaded();

            // Only items with this word take part. Every other item passes through unchanged in
            // the second loop.
            var sameWord = _items.Where(item => item.Word.Equals(cleanWord, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Indexes this account's cloud-linked items by cloud id; if two share an id, the first
            // in list order is used.
            var existingByCloudId = sameWord
                .Where(item => item.AccountKey == cleanAccount && !string.IsNullOrWhiteSpace(item.CloudId))
                .GroupBy(item => item.CloudId!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            // Unscoped items without a cloud id, keyed by normalized sentence; a cloud phrase with
            // the same text can adopt one of them.
            var localBySentence = sameWord
                .Where(item => string.IsNullOrWhiteSpace(item.CloudId) && string.IsNullOrWhiteSpace(item.AccountKey))
                .GroupBy(item => NormalizeSentenceKey(item.Sentence), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // consumedLocalIds keeps one local item from being adopted by two cloud phrases and
            // marks it to be dropped from the pass-through list. cloudSeen skips repeated cloud
            // ids and later tells which linked items the cloud still lists.
            var consumedLocalIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cloudSeen = new HashSet<string>(StringComparer.Ordinal);
            var merged = new List<ContextSentenceItem>(cloudPhrases.Count);

            foreach (var phrase in cloudPhrases)
            {
                if (phrase is null || string.IsNullOrWhiteSpace(phrase.Id) || string.IsNullOrWhiteSpace(phrase.Sentence))
                {
                    continue;
                }

                var cloudId = phrase.Id.Trim();
                if (!cloudSeen.Add(cloudId))
                {
                    continue;
                }

                // Cloud text is not rejected for length as CleanSentence would do; over 2000
                // characters it is cut to 1997 plus an ellipsis.
                var sentence = CleanSentenceOrFallback(phrase.Sentence);
                if (sentence.Length == 0)
                {
                    continue;
                }

                var translation = CleanTranslation(phrase.Translation);
                // The phrase's Origin field becomes the local Source, with a fixed label as the
                // fallback when it is blank.
                var phraseSource = CleanSource(phrase.Origin, "墨墨云端");
                var tags = CleanTags(phrase.Tags);

                if (existingByCloudId.TryGetValue(cloudId, out var existingCloud))
                {
                    // A linked item with unsynced local edits wins over the cloud copy and is kept
                    // unchanged.
                    if (existingCloud.HasUnsyncedCloudEdit)
                    {
                        merged.Add(existingCloud);
                        continue;
                    }

                    // Otherwise the cloud copy overwrites text, translation, source and tags. The
                    // local item's Id, MatchedForm, SavedAt and review data carry over.
                    merged.Add(existingCloud with
                    {
                        Word = cleanWord,
                        Sentence = sentence,
                        Translation = translation,
                        Source = phraseSource,
                        CloudId = cloudId,
                        Origin = "cloud",
                        AccountKey = cleanAccount,
                        Tags = tags.Count > 0 ? tags : null
                    });
                    continue;
                }

                var normalized = NormalizeSentenceKey(sentence);
                if (localBySentence.TryGetValue(normalized, out var localMatch) &&
                    consumedLocalIds.Add(localMatch.Id))
                {
                    merged.Add(localMatch with
                    {
                        Word = cleanWord,
                        Sentence = sentence,
                        Translation = translation.Length > 0 ? translation : localMatch.Translation,
                        Source = phraseSource.Length > 0 ? phraseSource : localMatch.Source,
                        CloudId = cloudId,
                        Origin = "cloud",
                        AccountKey = cleanAccount,
                        Tags = tags.Count > 0 ? tags : localMatch.Tags
                    });
                    continue;
                }

                // A phrase with no local counterpart becomes a new cloud item with id "cloud:"
                // plus the cloud id, zero reviews and no matched form.
                merged.Add(new ContextSentenceItem(
                    "cloud:" + cloudId,
                    cleanWord,
                    sentence,
                    translation,
                    phraseSource,
                    null,
                    DateTimeOffset.UtcNow,
                    0,
                    null,
                    cloudId,
                    "cloud",
                    cleanAccount,
                    tags.Count > 0 ? tags : null));
            }

            var others = new List<ContextSentenceItem>(_items.Count);
            foreach (var item in _items)
            {
                if (!item.Word.Equals(cleanWord, StringComparison.OrdinalIgnoreCase))
                {
                    others.Add(item);
                    continue;
                }

                // Adopted local items are dropped here because their updated copies are already in
                // merged.
                if (consumedLocalIds.Contains(item.Id))
                {
                    continue;
                }

                // This account's linked items for the word never pass through as they are. Items
                // the cloud returned are already in merged; items it no longer lists are dropped
                // unless they carry unsynced edits, and then they are kept as unscoped local
                // items.
                if (item.AccountKey == cleanAccount && !string.IsNullOrWhiteSpace(item.CloudId))
                {
                    if (!cloudSeen.Contains(item.CloudId!) && item.HasUnsyncedCloudEdit)
                    {
                        others.Add(item with { CloudId = null, Origin = "local", AccountKey = null });
                    }
                    continue;
                }

                // Items of this word that are scoped to other accounts, and unscoped ones not
                // adopted, pass through unchanged.
                others.Add(item);
            }

            // Merged cloud items go first, in cloud order, followed by the rest in their previous
            // order.
            var next = new List<ContextSentenceItem>(merged.Count + others.Count);
            next.AddRange(merged);
            next.AddRange(others);
            // Writes only when contents differ under the structural comparer, which ignores
            // SavedAt; a merge that changes nothing leaves the file untouched.
            if (next.Count != _items.Count || !next.SequenceEqual(_items, ContextItemStructuralComparer.Instance))
            {
                _items = next;
                TrimCapacityLocked();
                PersistLocked();
            }

            // Returns this account's view of the word, which includes unscoped items for the word
            // as well as the merged cloud items.
            return _items
                .Where(item => IsVisibleTo(item, cleanAccount) && item.Word.Equals(cleanWord, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }

    public bool Remove(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        lock (_gate)
        {
            EnsureLoaded();
            // Removes every item whose id matches case-insensitively; the file is rewritten only
            // when something was removed.
            var removed = _items.RemoveAll(item => item.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));
            if (removed > 0)
            {
                PersistLocked();
            }
            return removed > 0;
        }
    }

    public ContextSentenceItem? RecordReview(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        lock (_gate)
        {
            EnsureLoaded();
            var index = _items.FindIndex(item => item.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return null;
            }

            // Reviews replace the item in place and do not move it to the front.
            var updated = _items[index] with
            {
                ReviewCount = _items[index].ReviewCount + 1,
                LastReviewedAt = DateTimeOffset.UtcNow
            };
            _items[index] = updated;
            PersistLocked();
            return updated;
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // The flag is set only once the file has been read or found missing. A file that cannot be
        // read is retried on the next access, and nothing is written over it meanwhile.
        try
        {
            // A missing file means an empty store, and marking it loaded lets the first save
            // create the file.
            if (!File.Exists(_path))
            {
                _loaded = true;
                return;
            }

            var items = JsonSerializer.Deserialize<List<ContextSentenceItem>>(File.ReadAllText(_path), JsonOptions);
            // The store is marked loaded right after parsing; a JSON null document leaves the list
            // empty.
            _loaded = true;
            if (items is null)
            {
                return;
            }

            // Entries without an id, word or sentence are dropped, a blank Origin defaults to
            // "local", and only the first 800 are kept.
            _items = items
                .Where(item => item is not null &&
                               !string.IsNullOrWhiteSpace(item.Id) &&
                               !string.IsNullOrWhiteSpace(item.Word) &&
                               !string.IsNullOrWhiteSpace(item.Sentence))
                .Select(item => string.IsNullOrWhiteSpace(item.Origin) ? item with { Origin = "local" } : item)
                .Take(MaxItems)
                .ToList();
        }
        catch (JsonException)
        {
            _items = new List<ContextSentenceItem>();
            // An unparsable file is copied aside before the store starts empty.
            try
            {
                // The copy is named like the temporary file: the path, a dot, 8 hex digits from a
                // GUID, then ".bad". The store is marked loaded only after the copy succeeds; if
                // the copy fails, writes stay off and the parse is retried on the next access.
                File.Copy(_path, $"{_path}.{Guid.NewGuid():N}".Substring(0, _path.Length + 9) + ".bad", overwrite: false);
                _loaded = true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read failures leave _loaded false, so the next call retries the read and
            // PersistLocked does not overwrite the file.
            _items = new List<ContextSentenceItem>();
        }
    }

    private void TrimCapacityLocked()
    {
        // Cuts from the end, keeping the first 800 items in list order.
        if (_items.Count > MaxItems)
        {
            _items.RemoveRange(MaxItems, _items.Count - MaxItems);
        }
    }

    private void PersistLocked()
    {
        // Nothing is written until the file's contents are known, so a file that could not be read
        // is never replaced by the in-memory list.
        if (!_loaded)
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates the data folder on the first write.
                Directory.CreateDirectory(directory);
            }

            // Example: for "data.json" the temporary name is "data.json." plus the first 8 hex
            // digits of a new GUID plus ".tmp", so each write gets a new name.
            var temporaryPath = $"{_path}.{Guid.NewGuid():N}".Substring(0, _path.Length + 9) + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_items, JsonOptions));
            // The full list goes to the temporary file first and is then moved over the target, so
            // a failure while writing leaves the previous file in place.
            File.Move(temporaryPath, _path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Persistence failure must never break lookup or review flows.
        }
    }

    /// <summary>
    /// Item belongs to the active account, or is an unscoped local item (no AccountKey).
    /// Other accounts' data never appears when scoping is on.
    /// </summary>
    private static bool IsVisibleTo(ContextSentenceItem item, string? accountKey)
    {
        // Unscoped items (blank AccountKey) are visible to every caller, including one with no
        // account.
        if (string.IsNullOrWhiteSpace(item.AccountKey))
        {
            return true;
        }

        // Scoped items need a non-blank key that matches exactly, with case counting.
        return !string.IsNullOrWhiteSpace(accountKey) &&
               string.Equals(item.AccountKey, accountKey, StringComparison.Ordinal);
    }

    private static string CleanWord(string? word)
    {
        var clean = (word ?? "").Trim();
        var length = clean.Length;
        // Length is counted in UTF-16 code units after trimming; a length of 0 or over 100 throws.
        if (length is < 1 or > 100)
        {
            throw new ArgumentException("请输入有效单词。");
        }

        return clean;
    }

    private static string CleanSentence(string? sentence)
    {
        // Whitespace runs, including tabs and newlines, collapse to one space before the 1–2000
        // length check, which throws ArgumentException when it fails.
        var clean = Regex.Replace((sentence ?? "").Trim(), @"\s+", " ");
        var length = clean.Length;
        if (length is < 1 or > 2000)
        {
            throw new ArgumentException("例句内容需为 1–2000 个字符。");
        }

        return clean;
    }

    /// <summary>For cloud phrases whose text may exceed 2000 chars or be empty.</summary>
    private static string CleanSentenceOrFallback(string? sentence)
    {
        var clean = Regex.Replace((sentence ?? "").Trim(), @"\s+", " ");
        // Example: a 2500-character text becomes its first 1997 characters plus "…", 1998 in all.
        // Empty text stays empty, and MergeCloud skips it.
        return clean.Length > 2000 ? clean[..1997] + "…" : clean;
    }

    private static string CleanTranslation(string? translation)
    {
        var clean = Regex.Replace((translation ?? "").Trim(), @"\s+", " ");
        // Uses the same collapse and 1998-character cut as cloud sentences; an empty result is
        // allowed and means there is no translation.
        return clean.Length > 2000 ? clean[..1997] + "…" : clean;
    }

    private static string CleanSource(string? source, string fallback)
    {
        // A blank source uses the caller's fallback label, and longer values are cut to 100
        // characters.
        var clean = string.IsNullOrWhiteSpace(source) ? fallback : source.Trim();
        return clean.Length > 100 ? clean[..100] : clean;
    }

    private static IReadOnlyList<string> CleanTags(IReadOnlyList<string>? tags)
    {
        if (tags is null)
        {
            return Array.Empty<string>();
        }

        // Example: [" Verb ", "verb", "", 31 x's] gives ["Verb", 30 x's]. Tags are trimmed,
        // empties dropped, cut to 30 characters and deduplicated case-insensitively keeping the
        // first, with at most 10 kept.
        return tags
            .Select(t => (t ?? "").Trim())
            .Where(t => t.Length > 0)
            .Select(t => t.Length > 30 ? t[..30] : t)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToArray();
    }

    /// <summary>
    /// Builds a comparison key only. Unlike CleanSentence it keeps the text's case and checks no
    /// length, and callers compare keys with OrdinalIgnoreCase.
    /// </summary>
    private static string NormalizeSentenceKey(string sentence) => Regex.Replace(sentence.Trim(), @"\s+", " ");

    /// <summary>
    /// Compares every stored field except SavedAt, with Tags compared element by element, so
    /// MergeCloud can tell whether a rebuilt list differs from the current one.
    /// </summary>
    private sealed class ContextItemStructuralComparer : IEqualityComparer<ContextSentenceItem>
    {
        public static readonly ContextItemStructuralComparer Instance = new();

        public bool Equals(ContextSentenceItem? x, ContextSentenceItem? y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null || y is null)
            {
                return false;
            }

            return x.Id == y.Id
                   && x.Word == y.Word
                   && x.Sentence == y.Sentence
                   && x.Translation == y.Translation
                   && x.Source == y.Source
                   && x.MatchedForm == y.MatchedForm
                   && x.ReviewCount == y.ReviewCount
                   && x.LastReviewedAt == y.LastReviewedAt
                   && x.CloudId == y.CloudId
                   && x.Origin == y.Origin
                   && x.AccountKey == y.AccountKey
                   && (x.Tags == null && y.Tags == null || x.Tags != null && y.Tags != null && x.Tags.SequenceEqual(y.Tags));
        }

        /// <summary>
        /// Hashes a subset of the fields Equals checks, so equal items always hash alike.
        /// </summary>
        public int GetHashCode(ContextSentenceItem obj) => HashCode.Combine(obj.Id, obj.Sentence, obj.CloudId, obj.Origin);
    }
}
