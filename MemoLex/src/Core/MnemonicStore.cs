/*
 * Keeps word mnemonics in two layers: a bundled JSON file that is only ever read, and a user JSON
 * file whose entries for a word take precedence over the bundled ones in lookups. LoadAsync must
 * complete before Save will write. Loading swaps both maps under one lock, clears the morpheme
 * index, migrates recognised generated notes and rewrites the user file when note types were
 * normalised. Saves build a new map, write it through a temp file, and only then replace the
 * in-memory map. Morpheme queries use an index built on demand from bundled root and affix
 * breakdowns, then filter it by shared Chinese meaning characters.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MemoLex.Core;

/// <summary>助记词典：打包数据作为只读底层，用户保存写入独立文件并覆盖显示。</summary>
public sealed partial class MnemonicStore
{
    private readonly string _userPath;
    private readonly string _bundledPath;
    /// <summary>
    /// Bundled notes keyed case-insensitively by word. LoadFromDisk replaces this map as a whole,
    /// and nothing here writes it back to disk.
    /// </summary>
    private Dictionary<string, StoredMnemonic[]> _bundled = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// User notes. Save and migration build a new dictionary and assign it only after Write
    /// returns, so a failed write leaves this map as it was.
    /// </summary>
    private Dictionary<string, StoredMnemonic[]> _saved = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built from _bundled on the first morpheme query, under _gate. LoadFromDisk sets it to null
    /// so the next query rebuilds it from the newly loaded bundle.
    /// </summary>
    private Dictionary<string, (string Word, string Meaning)[]>? _morphemeIndex;
    /// <summary>
    /// Guards _bundled, _saved, _morphemeIndex, _writeBlocked, _loaded and LoadWarning. SaveCloud
    /// and SaveEdit hold it across their read and their call to Save, whose own lock re-enters it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Set only at the end of LoadFromDisk. Save throws until then, so the empty initial _saved
    /// cannot overwrite the user's file.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True when the user file failed to read. Save then throws an IOException carrying
    /// LoadWarning.
    /// </summary>
    private bool _writeBlocked;
    public string? LoadWarning { get; private set; }
    public int BundledCount => _bundled.Count;

    public MnemonicStore(string? userPath = null, string? bundledPath = null)
    {
        _userPath = userPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MemoLex", "mnemonics.user.json");
        _bundledPath = bundledPath ?? Path.Combine(ApplicationPaths.RuntimeDirectory, "data", "mnemonics.json");
    }

    /// <summary>一次提取查询词涉及的白名单词缀，只扫描这些词缀索引；避免打开页面时扫描整个大型语料。</summary>
    private IReadOnlyList<(string Word, string Meaning)> CollectMorphemeEntries(
        string form,
        string? meaning,
        out HashSet<string> keySet)
    {
        // keySet is filled before the early return, so callers can still mark breakdown parts as
        // the target morpheme when the index has no entries.
        var keys = RootAffixGuide.GetSearchKeys(form, meaning);
        keySet = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        if (keys.Count == 0) return [];
        Dictionary<string, (string Word, string Meaning)[]> index;
        // The build runs inside the lock, so concurrent first queries build the index only once.
        // The reference is then used outside the lock because a built index is only ever replaced,
        // never changed.
        lock (_gate)
            index = _morphemeIndex ??= BuildMorphemeIndex(_bundled);
        if (keys.Count == 1)
        {
            // With one key, the index array is returned as stored, already sorted by word length
            // and then by word.
            return index.TryGetValue(keys[0], out var exact) ? exact : [];
        }
        var merged = new List<(string Word, string Meaning)>();
        // A word listed under several keys is kept once, with the meaning from the first key in
        // the list. For example, if keys "spect" and "spic" both list "inspect", the "spect" entry
        // wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in keys)
        {
            if (!index.TryGetValue(key, out var entries)) continue;
            foreach (var entry in entries)
                if (seen.Add(entry.Word)) merged.Add(entry);
        }
        // 规范形式可能合并变体；按原始长度排序即可，避免重复/乱序查询。
        merged.Sort((a, b) => a.Word.Length == b.Word.Length
            ? StringComparer.OrdinalIgnoreCase.Compare(a.Word, b.Word)
            : a.Word.Length.CompareTo(b.Word.Length));
        return merged;
    }

    public int CountMorphemeFamily(string form, string? meaning, string excludeWord = "")
    {
        // Forms that normalise to fewer than 2 characters count as 0. This matches the index,
        // which never stores keys that short.
        var normalizedForm = MnemonicParts.NormalizeFormKey(form);
        if (normalizedForm.Length < 2) return 0;
        var entries = CollectMorphemeEntries(form, meaning, out var keySet);
        if (entries.Count == 0) return 0;
        // Chinese characters of the query meaning, minus filler and part-of-speech characters. If
        // this set is empty, no entry can count as semantic.
        var targetChars = MeaningCharacters(meaning);
        // A leading or trailing hyphen, as in "pre-" or "-ness", marks an affix. Only affixes fall
        // back to counting every entry.
        var isAffix = normalizedForm.StartsWith('-') || normalizedForm.EndsWith('-');
        var semanticCount = 0;
        var varietyCount = 0;
        foreach (var (word, otherMeaning) in entries)
        {
            if (!string.IsNullOrEmpty(excludeWord) && word.Equals(excludeWord, StringComparison.OrdinalIgnoreCase)) continue;
            if (targetChars.Count > 0 && SharesMeaning(targetChars, otherMeaning))
                semanticCount++;
            else if (isAffix)
                varietyCount++;
        }
        // Example: "-ness" with meaning "性质" keeps no characters, because both are filtered out,
        // so every other entry counts as variety. A root with no usable meaning returns 0.
        return semanticCount > 0 ? semanticCount : isAffix ? varietyCount : semanticCount;
    }

    public IReadOnlyList<string> FindMorphemeExamples(string form, string? meaning, string excludeWord, int maxCount = 3)
    {
        var normalizedForm = MnemonicParts.NormalizeFormKey(form);
        if (normalizedForm.Length < 2) return [];
        var entries = CollectMorphemeEntries(form, meaning, out var keySet);
        if (entries.Count == 0) return [];
        var targetChars = MeaningCharacters(meaning);
        var isAffix = normalizedForm.StartsWith('-') || normalizedForm.EndsWith('-');
        var semantic = new List<string>(maxCount);
        var variety = new List<string>(maxCount);
        foreach (var (word, otherMeaning) in entries)
        {
            // Unlike the other queries, this does not check excludeWord for emptiness first. An
            // empty string simply matches no indexed word.
            if (word.Equals(excludeWord, StringComparison.OrdinalIgnoreCase)) continue;
            if (targetChars.Count > 0 && SharesMeaning(targetChars, otherMeaning))
            {
                semantic.Add(word);
                // Returns as soon as maxCount semantic matches are found. Variety words gathered
                // so far are used only when no semantic match exists.
                if (semantic.Count >= maxCount) return semantic;
            }
            else if (isAffix && variety.Count < maxCount)
            {
                variety.Add(word);
            }
        }
        return semantic.Count > 0 ? semantic : isAffix ? variety : [];
    }

    /// <summary>返回语义同族优先；词缀族退化为形式丰富度，用于词根词缀考核结果页。</summary>
    public IReadOnlyList<MorphemeFamilyMember> FindMorphemeFamily(
        string form,
        string? meaning,
        string excludeWord,
        Func<string, string?>? lookupMeaning = null,
        int maxCount = 18)
    {
        var normalizedForm = MnemonicParts.NormalizeFormKey(form);
        // maxCount of 0 or less returns nothing instead of creating zero-capacity lists.
        if (normalizedForm.Length < 2 || maxCount <= 0) return [];
        var entries = CollectMorphemeEntries(form, meaning, out var keySet);
        if (entries.Count == 0) return [];
        var targetChars = MeaningCharacters(meaning);
        var isAffix = normalizedForm.StartsWith('-') || normalizedForm.EndsWith('-');
        var semantic = new List<(string Word, string Meaning)>(maxCount);
        var variety = new List<(string Word, string Meaning)>(maxCount);
        foreach (var (word, otherMeaning) in entries)
        {
            if (!string.IsNullOrEmpty(excludeWord) && word.Equals(excludeWord, StringComparison.OrdinalIgnoreCase)) continue;
            if (targetChars.Count > 0 && SharesMeaning(targetChars, otherMeaning))
            {
                semantic.Add((word, otherMeaning));
                // Stops at maxCount semantic members. Variety is also capped at maxCount but is
                // discarded whenever any semantic member was found.
                if (semantic.Count >= maxCount) break;
            }
            else if (isAffix && variety.Count < maxCount)
            {
                variety.Add((word, otherMeaning));
            }
        }
        // 纯词缀若也查不到语义相关词，则退化为字形练习池，避免结果页永远为空。
        var selected = semantic.Count > 0 || !isAffix ? semantic : variety;
        var members = new List<MorphemeFamilyMember>(selected.Count);
        foreach (var (word, fallbackMeaning) in selected)
        {
            // The caller's lookup supplies a fuller meaning, cut to its first line of up to 48
            // characters. The index's part meaning is used when the lookup returns null or blank
            // text.
            var richMeaning = CompactMeaning(lookupMeaning?.Invoke(word));
            if (richMeaning.Length == 0) richMeaning = fallbackMeaning;
            members.Add(new MorphemeFamilyMember(word, richMeaning));
        }
        return members;
    }

    /// <summary>为词根词缀组合练习生成“诊断题”：每道题尽量暴露不同的常见辨析点，而不是重复拼同一根词的干扰项。</summary>
    public IReadOnlyList<MorphemePracticeMember> FindMorphemePracticeMembers(
        string form,
        string? meaning,
        string? currentWord,
        Func<string, string?> lookupMeaning,
        IReadOnlySet<string>? priorityWords = null,
        int maxCount = 6)
    {
        var normalizedForm = MnemonicParts.NormalizeFormKey(form);
        // A practice set needs at least two words to compare, so maxCount below 2 yields nothing.
        if (normalizedForm.Length < 2 || maxCount < 2) return [];
        var entries = CollectMorphemeEntries(form, meaning, out var keySet);
        if (entries.Count == 0) return [];
        var targetChars = MeaningCharacters(meaning);
        var isAffix = normalizedForm.StartsWith('-') || normalizedForm.EndsWith('-');
        var semantic = new List<(string Word, string Meaning)>();
        var variety = new List<(string Word, string Meaning)>();
        foreach (var (word, raw) in entries)
        {
            // The current word always counts as semantic, even when its meaning shares no
            // character with the query.
            if ((!string.IsNullOrEmpty(currentWord) && word.Equals(currentWord, StringComparison.OrdinalIgnoreCase)) ||
                (targetChars.Count > 0 && SharesMeaning(targetChars, raw)))
                semantic.Add((word, raw));
            else if (isAffix) variety.Add((word, raw));
        }
        // Semantic words are used when there are at least two, or always for roots. Affixes with
        // fewer than two fall back to the variety pool.
        var alternatives = semantic.Count >= 2 || !isAffix ? semantic : variety;
        if (alternatives.Count < 2) return [];
        var alternativeKeys = new HashSet<string>(alternatives.Select(p => p.Word), StringComparer.OrdinalIgnoreCase);
        // Adds the current word when it was not in the index, using the query meaning as its raw
        // meaning for fallback segments.
        if (!string.IsNullOrWhiteSpace(currentWord) && alternativeKeys.Add(currentWord.Trim()))
            alternatives.Add((currentWord.Trim(), meaning!));
        var candidates = new List<(MorphemePracticeMember Member, int Score)>();
        foreach (var (word, raw) in alternatives)
        {
            var full = lookupMeaning(word);
            var preview = CompactMeaning(full);
            // Words with no looked-up meaning are dropped, including the current word, because
            // there would be no preview to show.
            if (preview.Length == 0) continue;
            var breakdown = FindBreakdownForMorpheme(word, keySet, MnemonicParts.ExtractPrimaryPos(full));
            IReadOnlyList<MorphemeSegment> segments;
            string explanation;
            if (breakdown is not null)
            {
                segments = breakdown.Parts
                    .Select(p => new MorphemeSegment(p.Form, p.Meaning, keySet.Contains(MnemonicParts.NormalizeFormKey(p.Form)), p.Role))
                    .ToArray();
                explanation = breakdown.Explanation;
            }
            else
            {
                segments = BuildFallbackSegments(word, normalizedForm, raw, MnemonicParts.ExtractPrimaryPos(full));
                explanation = preview;
            }
            var isCurrent = !string.IsNullOrEmpty(currentWord) && word.Equals(currentWord, StringComparison.OrdinalIgnoreCase);
            var isPriority = priorityWords?.Contains(word) == true;
            var isComposed = segments.Count >= 2 && segments.Any(s => !s.IsTargetRoot);
            // Example: current word "inspect" with a stored breakdown and a non-target part scores
            // 1000+120+60-14=1166. Priority "spectacle" without a breakdown splits into "spect"
            // and "-acle" and scores 500+120-18=602.
            var score = (isCurrent ? 1000 : 0) + (isPriority ? 500 : 0) + (isComposed ? 120 : 0) +
                        (breakdown is not null ? 60 : 0) - word.Length * 2;
            var promptMeaning = MorphemeGroupPractice.BuildPromptMeaning(full ?? preview, explanation, word);
            // Prompts shorter than 2 characters cannot be used as questions, so those words are
            // skipped.
            if (promptMeaning.Length < 2) continue;
            candidates.Add((new MorphemePracticeMember(word, preview, promptMeaning, explanation, segments, isPriority), score));
        }
        var result = new List<MorphemePracticeMember>(maxCount);
        var seenPrompts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Highest score first, with ties broken by word. A word whose prompt matches one already
        // chosen is skipped, so no two questions show the same prompt.
        foreach (var candidate in candidates.OrderByDescending(c => c.Score).ThenBy(c => c.Member.Word, StringComparer.OrdinalIgnoreCase))
        {
            var member = candidate.Member;
            if (result.Count >= maxCount) break;
            if (seenPrompts.Add(member.PromptMeaning)) result.Add(member);
        }
        return result;
    }

    /// <summary>从已收录助记中找出包含同一白名单根词缀的拆解，用于词缀变式训练。</summary>
    private MnemonicBreakdown? FindBreakdownForMorpheme(string word, HashSet<string> normalizedKeys, string? primaryPos = null)
    {
        // Uses Get(word), so the user's saved notes replace bundled ones here too. It takes the
        // lock once per word.
        foreach (var note in Get(word))
        {
            var type = MnemonicTypes.Normalize(note.NoteType);
            if (type is not ("词根词缀" or "派生")) continue;
            foreach (var breakdown in MnemonicParts.Parse(word, note.NoteType, note.Text, wordPrimaryPos: primaryPos))
            {
                // Returns the first breakdown with any part whose normalised form is a query key.
                // Later notes are not examined.
                if (breakdown.Parts.Any(p => normalizedKeys.Contains(MnemonicParts.NormalizeFormKey(p.Form))))
                    return breakdown;
            }
        }
        return null;
    }

    private static IReadOnlyList<MorphemeSegment> BuildFallbackSegments(
        string word, string normalizedKey, string rootMeaning, string? primaryPos = null)
    {
        // Example: word "inspect" with key "spect" gives position 2, so the segments are prefix
        // "in-" and root "spect", with no suffix.
        var bare = normalizedKey.Trim('-');
        var position = bare.Length > 0 ? word.IndexOf(bare, StringComparison.OrdinalIgnoreCase) : -1;
        // When the morpheme text does not occur in the word, or the key is only hyphens, the whole
        // word becomes one root segment.
        if (position < 0) return [new MorphemeSegment(word, rootMeaning, true, "词根")];
        var segments = new List<MorphemeSegment>(3);
        if (position > 0)
        {
            var form = word[..position] + "-";
            // 词源缺失时，根据边界和首段词性推断更合理的前缀/后缀标签。
            segments.Add(new MorphemeSegment(form, "", false, MnemonicParts.ClassifyRole(form, "", 0, 2, primaryPos)));
        }
        segments.Add(new MorphemeSegment(word.Substring(position, bare.Length), rootMeaning, true, "词根"));
        if (position + bare.Length < word.Length)
        {
            var form = "-" + word[(position + bare.Length)..];
            // The suffix's position and total count are passed in, so ClassifyRole sees it as the
            // last of its segments.
            segments.Add(new MorphemeSegment(form, "", false, MnemonicParts.ClassifyRole(form, "", segments.Count, segments.Count + 1, primaryPos)));
        }
        return segments;
    }

    private static string CompactMeaning(string? meaning)
    {
        if (string.IsNullOrWhiteSpace(meaning)) return "";
        // Line endings are unified, so the first non-empty trimmed line is taken whatever newline
        // style the text uses.
        var first = meaning.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "";
        // Example: a 60-character first line becomes its first 48 characters plus "…", 49 in all.
        return first.Length <= 48 ? first : first[..48] + "…";
    }

    private static HashSet<char> MeaningCharacters(string? text)
    {
        var chars = new HashSet<char>();
        // Only CJK Unified Ideographs from U+4E00 to U+9FFF are kept. Latin letters, digits and
        // punctuation never link words.
        foreach (var ch in text ?? "")
        {
            // 过滤中文虚词和词性标签，避免“与/为/之”等泛词把无关词族串在一起。
            if (ch is >= '\u4e00' and <= '\u9fff' and not ('与' or '为' or '之' or '人' or '使' or '前' or '副' or '动' or '名' or '后' or '和' or '地' or '容' or '尾' or '形' or '态' or '性' or '或' or '果' or '某' or '根' or '物' or '状' or '的' or '示' or '程' or '结' or '缀' or '者' or '行' or '表' or '词' or '质' or '过'))
                chars.Add(ch);
        }
        return chars;
    }

    private static bool SharesMeaning(HashSet<char> targetChars, string candidateMeaning)
    {
        // A single shared character is enough to count two meanings as related.
        foreach (var ch in candidateMeaning)
            if (targetChars.Contains(ch)) return true;
        return false;
    }

    private static Dictionary<string, (string Word, string Meaning)[]> BuildMorphemeIndex(
        Dictionary<string, StoredMnemonic[]> bundled)
    {
        var raw = new Dictionary<string, List<(string Word, string Meaning)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (word, entries) in bundled)
        {
            // Skips blank keys, multi-word entries and words longer than 18 characters.
            if (string.IsNullOrWhiteSpace(word) || word.Contains(' ') || word.Length > 18) continue;
            foreach (var note in entries)
            {
                var type = MnemonicTypes.Normalize(note.NoteType);
                if (type is not ("词根词缀" or "派生")) continue;
                foreach (var breakdown in MnemonicParts.Parse(word, note.NoteType, note.Text))
                {
                    foreach (var part in breakdown.Parts)
                    {
                        // Parts with no meaning are skipped, because the meaning is what semantic
                        // filtering compares against.
                        if (part.Meaning.Length == 0) continue;
                        var key = MnemonicParts.NormalizeFormKey(part.Form);
                        if (key.Length < 2) continue;
                        if (!raw.TryGetValue(key, out var list))
                            raw[key] = list = [];
                        // Each key holds at most 60 words. They are the first 60 reached while
                        // enumerating the bundle, not the 60 shortest, because sorting happens
                        // afterwards.
                        if (list.Count >= 60) continue;
                        // A word is stored once per key, with the meaning of its first matching
                        // part.
                        if (!list.Any(item => item.Word.Equals(word, StringComparison.OrdinalIgnoreCase)))
                            list.Add((word, part.Meaning));
                    }
                }
            }
        }
        // Arrays are frozen sorted by length and then by word. CollectMorphemeEntries relies on
        // this when it returns a single key's array as is.
        return raw.ToDictionary(
            p => p.Key,
            p => p.Value.OrderBy(item => item.Word.Length).ThenBy(item => item.Word, StringComparer.OrdinalIgnoreCase).ToArray(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>在后台线程加载本地助记，避免阻塞 UI 线程。</summary>
    public Task LoadAsync() => Task.Run(LoadFromDisk);

    /// <summary>
    /// Reads the bundled notes and the user file. A user file that cannot be read is left as it is
    /// on disk and blocks every save, so a later save cannot overwrite the notes it still holds.
    /// </summary>
    private void LoadFromDisk()
    {
        // Errors reading the bundle are not caught here. They surface through the task LoadAsync
        // returns, and the lock section below is never reached, so earlier state stays in place.
        var bundled = File.Exists(_bundledPath)
            ? Read(_bundledPath, out _)
            : new Dictionary<string, StoredMnemonic[]>(StringComparer.OrdinalIgnoreCase);
        var saved = new Dictionary<string, StoredMnemonic[]>(StringComparer.OrdinalIgnoreCase);
        var updatedTypes = false;
        var writeBlocked = false;
        string? warning = null;
        try
        {
            // Only the user file's type normalisation matters, because only that file is
            // rewritten. The bundle's flag is discarded.
            if (File.Exists(_userPath)) saved = Read(_userPath, out updatedTypes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            writeBlocked = true;
            warning = "本地助记文件无法读取，已暂停保存以保护原文件。";
        }
        // All fields are swapped in one lock section, so readers never see a new bundle paired
        // with an old user map.
        lock (_gate)
        {
            _bundled = bundled;
            _saved = saved;
            _morphemeIndex = null;
            _writeBlocked = writeBlocked;
            LoadWarning = warning;
            if (!writeBlocked)
            {
                // Migration runs only when the user file was read, so an unreadable file is never
                // overwritten.
                MigrateGeneratedNotes();
                // Old type names were normalised on read; the file is rewritten so it holds them too.
                if (updatedTypes)
                {
                    try { Write(_saved); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        LoadWarning = "助记类型已更新，但本地文件暂未写回。";
                    }
                }
            }
            // Set even when writes are blocked, so Save reaches the _writeBlocked check and
            // reports the warning, not the not-loaded error.
            _loaded = true;
        }
    }

    /// <summary>释义修订只迁移来源可证明的旧生成内容；用户自己的释义不含新版哈希，必须永不改写。</summary>
    private void MigrateGeneratedNotes()
    {
        // The manifest sits next to the bundle file. Without it, or without user notes, nothing is
        // migrated.
        var revisionManifestPath = Path.Combine(Path.GetDirectoryName(_bundledPath)!, "mnemonics.revisions.json");
        if (_saved.Count == 0 || !File.Exists(revisionManifestPath)) return;
        try
        {
            var manifest = JsonSerializer.Deserialize<RevisionManifest>(File.ReadAllText(revisionManifestPath));
            // Only schema 1 with a hash list is accepted. Anything else leaves user notes
            // untouched.
            if (manifest is not { Schema: 1, KnownGeneratedNotes: not null }) return;
            using (var stream = File.OpenRead(_bundledPath!))
            {
                // The manifest applies only to the exact bundle bytes it names. If the SHA-256
                // differs, migration stops.
                if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(manifest.BundleSha256, StringComparison.OrdinalIgnoreCase)) return;
            }
            var known = new Dictionary<string, string[]>(manifest.KnownGeneratedNotes, StringComparer.OrdinalIgnoreCase);
            var migrated = new Dictionary<string, StoredMnemonic[]>(_saved, StringComparer.OrdinalIgnoreCase);
            var changed = false;
            var forceChanged = false;
            foreach (var (word, entries) in _saved)
            {
                // Words missing from the manifest, or with no bundled notes, are left exactly as
                // saved.
                if (!known.TryGetValue(word, out var hashes) ||
                    !_bundled.TryGetValue(word, out var bundled) ||
                    bundled.Length == 0) continue;
                StoredMnemonic? FindBundledMatch(StoredMnemonic note) => IsLocalOrBuiltinNote(note)
                    ? bundled.FirstOrDefault(item => item.Id == note.Id && item.Text == note.Text)
                    : null;
                // A note counts as generated when it matches a current bundled note by Id and
                // text, or when the hex SHA-256 of lowercase word, NUL, Id, NUL and text is in the
                // manifest list.
                bool IsKnownGenerated(StoredMnemonic note) => IsLocalOrBuiltinNote(note) &&
                    (FindBundledMatch(note) != null ||
                     hashes.Contains(Convert.ToHexString(
                         SHA256.HashData(Encoding.UTF8.GetBytes(word.ToLowerInvariant() + "\0" + note.Id + "\0" + note.Text))), StringComparer.OrdinalIgnoreCase));
                // Ids of the user's own local notes. Bundled notes with these Ids are held back so
                // the user's version is not duplicated.
                var personalIds = entries.Where(note => note.Origin != "cloud" && !IsKnownGenerated(note))
                    .Select(note => note.Id).ToHashSet(StringComparer.Ordinal);
                var sharedBundled = bundled.Where(note => !personalIds.Contains(note.Id)).ToArray();
                // 共享的内置助记都已原样保留时，只同步其类型。
                if (sharedBundled.All(item => entries.Any(note => IsLocalOrBuiltinNote(note) && note.Id == item.Id && note.Text == item.Text)))
                {
                    // Every shared bundled note is already present unchanged, so only NoteType is
                    // copied from the bundled match.
                    var replacement = entries.Select(note => FindBundledMatch(note) is { } match
                        ? note with { NoteType = match.NoteType } : note).ToArray();
                    if (entries.SequenceEqual(replacement)) continue;
                    migrated[word] = replacement;
                    changed = true;
                    continue;
                }
                var foundGenerated = false;
                var rebuilt = new List<StoredMnemonic>();
                // The first generated note's position receives all shared bundled notes. Later
                // generated notes are dropped and user notes keep their order. Example: [genA,
                // userX, genB] with shared [A', C] becomes [A', C, userX].
                foreach (var note in entries)
                {
                    if (IsKnownGenerated(note))
                    {
                        if (!foundGenerated) rebuilt.AddRange(sharedBundled);
                        foundGenerated = true;
                        continue;
                    }
                    rebuilt.Add(note);
                }
                if (foundGenerated && !entries.SequenceEqual(rebuilt))
                {
                    migrated[word] = rebuilt.ToArray();
                    changed = true;
                    // When the rebuilt list differs in more than NoteType, content is being
                    // replaced, so a backup is taken first.
                    if (!entries.Select(n => n with { NoteType = "" }).SequenceEqual(rebuilt.Select(n => n with { NoteType = "" })))
                        forceChanged = true;
                }
            }
            if (!changed) return;
            if (forceChanged)
            {
                // A UTC timestamp plus a GUID makes the backup name unique. Copy is told not to
                // overwrite.
                var backup = $"{_userPath}.before-bundled-update-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.bak";
                File.Copy(_userPath, backup, false);
            }
            // The file is written before _saved is replaced. If the write throws, the old map
            // stays and a warning is set.
            Write(migrated);
            _saved = migrated;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            LoadWarning = "新版助记暂未替换本地旧内容，原助记已保留。";
        }
    }

    private static Dictionary<string, StoredMnemonic[]> Read(string path, out bool updatedTypes)
    {
        // A JSON null document reads as an empty map.
        var raw = JsonSerializer.Deserialize<Dictionary<string, StoredMnemonic[]>>(File.ReadAllText(path)) ?? new Dictionary<string, StoredMnemonic[]>();
        // Drops blank words, null arrays, and null or blank-text notes, and normalises each type.
        // Words that differ only in case make ToDictionary throw ArgumentException, which
        // LoadFromDisk treats as an unreadable user file.
        var normalized = raw.Where(item => !string.IsNullOrWhiteSpace(item.Key) && item.Value != null)
            .ToDictionary(item => item.Key,
                item => item.Value.Where(note => note?.Text != null && note.Text.Trim().Length > 0)
                    .Select(NormalizeType).ToArray(), StringComparer.OrdinalIgnoreCase);
        // Also true when the only note with an old type name was dropped for blank text.
        updatedTypes = raw.Any(item => (item.Value ?? []).Any(note => note != null && note.NoteType != MnemonicTypes.Normalize(note.NoteType)));
        return normalized;
    }
    private static StoredMnemonic NormalizeType(StoredMnemonic note) => note with { NoteType = MnemonicTypes.Normalize(note.NoteType) };

    private sealed record RevisionManifest(int Schema, string BundleSha256, Dictionary<string, string[]> KnownGeneratedNotes);

    private void Write(Dictionary<string, StoredMnemonic[]> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_userPath))!);
        // The whole JSON is written to the temp file first, and the user file is replaced only
        // after that write returns.
        var temp = _userPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(entries));
        File.Move(temp, _userPath, true);
    }

    public IReadOnlyList<StoredMnemonic> Get(string word)
    {
        lock (_gate)
            return (_saved.TryGetValue(word.Trim(), out var saved) ? saved :
                    _bundled.GetValueOrDefault(word.Trim()) ?? Array.Empty<StoredMnemonic>()).ToArray();
    }

    /// <summary>返回当前账号可见助记：优先当前账号的云端助记，其次本地助记，否则返回内置助记。</summary>
    public IReadOnlyList<StoredMnemonic> Get(string word, string? accountKey)
    {
        lock (_gate)
        {
            if (_saved.TryGetValue(word.Trim(), out var all))
            {
                // A null accountKey never matches, so anonymous callers see local notes or bundled
                // ones.
                var current = all.Where(n => n.Origin == "cloud" && accountKey != null && n.AccountKey == accountKey).ToArray();
                if (current.Length > 0) return current;
                var personal = all.Where(n => n.Origin != "cloud").ToArray();
                if (personal.Length > 0) return personal;
            }
            // Also reached when the word's saved notes are all other accounts' cloud notes.
            return (_bundled.GetValueOrDefault(word.Trim()) ?? Array.Empty<StoredMnemonic>()).ToArray();
        }
    }

    /// <summary>只刷新当前云账号的份额；本地保存和其他账号份额不受影响。</summary>
    public void SaveCloud(string word, IEnumerable<StoredMnemonic> notes, string accountKey)
    {
        lock (_gate)
        {
            var existing = _saved.GetValueOrDefault(word.Trim()) ?? Array.Empty<StoredMnemonic>();
            // Keeps local notes and other accounts' cloud notes. The given notes are forced to
            // Origin "cloud" and this account, which replaces the account's previous share.
            Save(word, existing.Where(n => n.Origin != "cloud" || n.AccountKey != accountKey)
                .Concat(notes.Select(n => n with { Origin = "cloud", AccountKey = accountKey })));
        }
    }

    /// <summary>保存编辑后的助记：替换同 ID 的本地条目和当前账号条目，其他账号的条目保持不变。</summary>
    public void SaveEdit(string word, StoredMnemonic note, string accountKey)
    {
        lock (_gate)
        {
            // Starts from the saved notes and those the word shows, the bundled ones when the user
            // has none of their own.
            var notes = (_saved.GetValueOrDefault(word.Trim()) ?? Array.Empty<StoredMnemonic>()).Union(Get(word, accountKey)).ToList();
            // Other accounts' cloud notes with the same Id are kept. Only local, built-in and this
            // account's copies are replaced.
            notes.RemoveAll(n => n.Id == note.Id && (n.Origin != "cloud" || n.AccountKey == accountKey));
            notes.Add(note);
            Save(word, notes);
        }
    }

    public void Save(string word, IEnumerable<StoredMnemonic> notes)
    {
        word = word.Trim();
        // The trimmed word must have 1 to 100 characters. Validation runs before the lock, so bad
        // input throws without touching state.
        if (word.Length is < 1 or > 100) throw new ArgumentException("请输入有效单词。");
        var normalized = notes.Select(NormalizeType).ToArray();
        // Each note must contain non-whitespace text of at most 20000 characters. One bad note
        // rejects the whole save.
        if (normalized.Any(note => string.IsNullOrWhiteSpace(note.Text) || note.Text.Length > 20000))
            throw new ArgumentException("助记需为 1–20000 个字符。");
        lock (_gate)
        {
            if (!_loaded) throw new InvalidOperationException("请先读取本地助记，再保存修改。");
            if (_writeBlocked) throw new IOException(LoadWarning);
            // An identical list in the same order causes no file write.
            if (_saved.TryGetValue(word, out var current) && current.SequenceEqual(normalized)) return;
            var next = new Dictionary<string, StoredMnemonic[]>(_saved, StringComparer.OrdinalIgnoreCase) { [word] = normalized };
            Write(next);
            _saved = next;
        }
    }

    /// <summary>
    /// The `is` pattern binds before &amp;&amp;, so a note qualifies with no cloud Id, no account
    /// key, and Origin "local" or "builtin".
    /// </summary>
    internal static bool IsLocalOrBuiltinNote(StoredMnemonic note) => note.CloudId == null && note.AccountKey == null &&
        note.Origin is "local" or "builtin";
}
