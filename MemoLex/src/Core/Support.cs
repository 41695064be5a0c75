/*
 * Keeps a plain-text vocabulary notepad, with one word or phrase per line and lines starting with
 * "#" as headings, and keeps the user's preferences in a JSON file. NotepadContent's static
 * methods clean up, parse, merge, remove and describe notepad text, keeping the text's own newline
 * style where they rebuild it. Preferences.Load reads the JSON, falls back to defaults when the
 * file is missing, unreadable or malformed, and then forces several fields back into their
 * accepted values. RecordLookup, RemoveLookup and ClearHistory maintain a capped SearchHistory,
 * and the first two copy its words back into History. TrySave writes through a temporary file, and
 * ShortcutDefinitions.All supplies the shortcut defaults that Load uses to fill gaps.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MemoLex.Core;

public static class NotepadContent
{
    public static string NormalizeContent(string input)
    {
        // CRLF wins if it appears anywhere, and a bare CR is used only when the text has no LF at
        // all; for example, "a\rb\nc" is joined back with "\n".
        var newline = input.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : input.Contains('\r') && !input.Contains('\n') ? "\r" : "\n";
        // This set is shared across all lines, so a word is dropped wherever it repeats later in
        // the text; "Apple" followed by "apple" keeps only "Apple".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        foreach (var rawLine in Regex.Split(input, @"\r\n|\r|\n"))
        {
            var entry = rawLine.Trim();
            // Blank lines and "#" lines pass through trimmed and are never deduplicated; other
            // lines split on ASCII and full-width commas and semicolons, so "cat, dog；cat" becomes
            // the lines "cat" and "dog".
            if (entry.Length == 0 || entry.StartsWith('#'))
                lines.Add(entry);
            else
                foreach (var word in entry.Split([',', '，', ';', '；'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    if (seen.Add(word))
                        lines.Add(word);
        }

        // Mixed line endings in the input all come out as the single detected newline.
        return string.Join(newline, lines);
    }

    public static IReadOnlyList<string> ParseWords(string input)
    {
        // A comma or semicolon is also a separator here.
        var words = input.Split(['\r', '\n', ',', '，', ';', '；'], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Trim()).Where(word => word.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Entries are trimmed and deduplicated case-insensitively, keeping the first spelling,
        // before this emptiness check.
        if (words.Length == 0)
            throw new ArgumentException("请至少输入一个英文单词或短语。");

        // Unicode escapes avoid smart-quote/hyphen encoding failures when tools copy this source file.
        var invalid = words.FirstOrDefault(word => word.Length > 100 || !Regex.IsMatch(word, "^[a-zA-Z][a-zA-Z .\u2019'\\-]*$"));
        // Words longer than 100 characters also fail, and only the first failing word is reported,
        // cut to 30 characters.
        if (invalid is not null)
            throw new ArgumentException("每行填写一个英文单词或短语，多个也可用逗号分隔；请检查：" + invalid[..Math.Min(invalid.Length, 30)]);
        return words;
    }

    public static string AddWords(string content, IEnumerable<string> words)
    {
        // Passing exact.Add as the filter skips words already in the notepad and repeats within
        // the input itself, while keeping the input order.
        var exact = Words(content).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var additions = words.Where(exact.Add).ToArray();
        // The same content string comes back when nothing is new.
        if (additions.Length == 0) return content;
        var newline = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : content.Contains('\r') && !content.Contains('\n') ? "\r" : "\n";
        // A newline is inserted only when the text is non-empty and doesn't already end in a line
        // break, so both "cat" and "cat\n" plus "dog" become "cat\ndog".
        var separator = content.Length > 0 && content[^1] is not '\r' and not '\n' ? newline : "";
        return content + separator + string.Join(newline, additions);
    }

    public static string RemoveWords(string content, IEnumerable<string> words)
    {
        // Keep deliberate comments and untouched notes intact; only exact vocabulary lines are removed.
        var removed = words.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each match is one non-empty line plus its terminator, with CRLF tried first so it is
        // consumed whole, so dropping a match removes the line without leaving a blank gap; empty
        // lines never match and stay.
        return Regex.Replace(content, @"[^\r\n]+(?:\r\n|\r|\n|$)", match =>
        {
            var word = match.Value.TrimEnd('\r', '\n').Trim();
            return !word.StartsWith('#') && removed.Contains(word) ? "" : match.Value;
        });
    }

    /// <summary>
    /// Unlike NormalizeContent, commas are not split here, so "cat, dog" counts as one entry;
    /// duplicates keep their first spelling.
    /// </summary>
    public static IReadOnlyList<string> Words(string content) => content
        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
        .Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#'))
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    // Callers own caching/concurrency; this method stays pure, ordered, and cancellable one line at a time.
    public static IReadOnlyList<NotepadDisplayRow> Describe(
        string content,
        Func<string, string> meaning,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<NotepadDisplayRow>();
        // Empty pieces are dropped, so blank lines produce no rows, and whitespace-only lines are
        // skipped below.
        foreach (var line in content.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Cancellation is checked before each line, and a cancelled call throws and discards
            // the rows built so far.
            cancellationToken.ThrowIfCancellationRequested();
            var word = line.Trim();
            if (word.Length == 0) continue;

            // A leading "#" marks a heading line.
            if (word.StartsWith('#')) rows.Add(new(word.TrimStart('#').Trim(), "", true));
            else rows.Add(new(word, DictionaryEntry.FormatDisplayMeaning(meaning(word)), false));
        }
        // The meaning callback runs once per word line in text order, including repeated words,
        // and headings such as "## Unit 1" become "Unit 1".
        return rows;
    }
}

public sealed class Preferences
{
    /// <summary>
    /// Caps SearchHistory, and so History, at 500 entries, with the oldest dropped first.
    /// </summary>
    public const int HistoryLimit = 500;

    public string ThemeMode { get; set; } = "light";
    public string? NotepadId { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool UseQuickLookupBar { get; set; }
    public bool CloseToTray { get; set; }
    public bool RememberCloseAction { get; set; }
    public bool DoubleCopyEnabled { get; set; }
    public string FlashcardAutoSpeak { get; set; } = "off";
    public bool OnboardingCompleted { get; set; }
    public bool ShowExamCountdown { get; set; }
    public string ExamName { get; set; } = "考试";
    public DateTime? ExamDate { get; set; }
    public string StubbornSort { get; set; } = "review";
    public bool StubbornAlphabetDescending { get; set; }
    public bool HideStubbornMeanings { get; set; }
    // Clicking a word in the stubborn list reads it aloud; no setting turns this off yet.
    public bool StubbornReadAloud { get; set; } = true;
    // Off until the user turns it on with the recall toggle.
    public bool RecallModeEnabled { get; set; }
    /// <summary>
    /// Maps an account id to its confirmed words; Load rebuilds it with an ordinal key comparer and
    /// case-insensitively unique lists.
    /// </summary>
    public Dictionary<string, List<string>> ConfirmedLearnedWords { get; set; } = new();

    // Hover lookup
    public bool HoverLookupEnabled { get; set; }
    public int HoverModifiers { get; set; }
    public int HoverDelayMs { get; set; } = 750;
    public bool HoverNearest { get; set; }
    public bool HoverTranslucent { get; set; }
    public bool HoverAutoAdd { get; set; }
    public string HoverFontSize { get; set; } = "standard";

    // Updates
    public bool AutomaticUpdates { get; set; } = true;
    public bool AutomaticUpdateDownloads { get; set; }
    public string UpdateFrequency { get; set; } = "daily";
    // "ghfast" (default), "auto", "ghproxy", "github"
    public string UpdateSource { get; set; } = "ghfast";
    public DateTimeOffset? LastUpdateCheck { get; set; }
    public string? LastPublicVersion { get; set; }
    public DateTimeOffset? LastSuccessfulUpdateCheck { get; set; }

    // Memory course exam papers
    public string ExamplePaperType { get; set; } = "ALL";

    // Shortcuts (id -> key string)
    public Dictionary<string, string> Shortcuts { get; set; }
        = ShortcutDefinitions.All.ToDictionary(item => item.Id, item => item.Default);
    public List<string> History { get; set; } = new();
    public List<SearchHistoryEntry> SearchHistory { get; set; } = new();

    /// <summary>
    /// Resolves to MemoLex\preferences.json under the local application data folder.
    /// </summary>
    private static string PathName => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MemoLex", "preferences.json");

    /// <summary>
    /// Private fields are not serialized, so the path stays out of the JSON; Load sets it, and an
    /// instance made with new() saves to the default path.
    /// </summary>
    private string _path = PathName;

    public static Preferences Load(string? path = null)
    {
        path ??= PathName;
        Preferences value;
        // A JSON literal null also yields defaults; exceptions other than these three kinds
        // propagate.
        try { value = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path)) ?? new(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { value = new(); }
        value._path = path;
        value.NormalizeHistory();
        // A blank name falls back to the default, and the trimmed name is cut to 40 characters.
        value.ExamName = string.IsNullOrWhiteSpace(value.ExamName) ? "考试" : value.ExamName.Trim();
        if (value.ExamName.Length > 40) value.ExamName = value.ExamName[..40];
        // Only the date part is kept, so a stored time of day is discarded.
        value.ExamDate = value.ExamDate?.Date;
        // Any unrecognised value in these string settings resets to its default.
        if (value.StubbornSort is not "review" and not "alphabetical" and not "random") value.StubbornSort = "review";
        if (value.ThemeMode is not "light" and not "dark" and not "system") value.ThemeMode = "light";
        if (value.FlashcardAutoSpeak is not "off" and not "en-GB" and not "en-US") value.FlashcardAutoSpeak = "off";
        if (value.UpdateSource is not "ghfast" and not "auto" and not "ghproxy" and not "github") value.UpdateSource = "ghfast";
        // Entries with a blank key, a key over 100 characters or a null list are dropped; each
        // list keeps usable words, trimmed and deduplicated case-insensitively.
        value.ConfirmedLearnedWords = (value.ConfirmedLearnedWords ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.Key) && item.Key.Length <= 100 && item.Value is not null)
            .ToDictionary(item => item.Key, item => item.Value.Where(UsableWord).Select(word => word.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.Ordinal);
        value.Shortcuts ??= new();
        // Deserialization replaces the whole default dictionary, so missing or null ids are
        // refilled here while unknown ids are kept.
        foreach (var item in ShortcutDefinitions.All)
            if (!value.Shortcuts.TryGetValue(item.Id, out var current) || current is null) value.Shortcuts[item.Id] = item.Default;
        return value;
    }

    private void NormalizeHistory()
    {
        SearchHistory ??= new();
        History ??= new();
        // This copies the words in the plain History list into SearchHistory when SearchHistory is
        // empty; those entries have no timestamp.
        if (SearchHistory.Count == 0) SearchHistory = History.Where(UsableWord).Select(word => new SearchHistoryEntry { Word = word.Trim() }).ToList();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keeps the first occurrence case-insensitively, so the most recent entry at the front
        // wins, then caps the list at HistoryLimit.
        SearchHistory = SearchHistory.Where(item => item is not null && UsableWord(item.Word))
            .Where(item => seen.Add(item.Word.Trim())).Take(HistoryLimit).ToList();
        // Stored counts of zero or below become 1, and History is rebuilt as a copy of the words.
        foreach (var item in SearchHistory) { item.Word = item.Word.Trim(); item.LookupCount = Math.Max(1, item.LookupCount); }
        History = SearchHistory.Select(item => item.Word).ToList();
    }

    /// <summary>
    /// Control characters anywhere make a word unusable, so "cat\n" is rejected even though its
    /// trimmed form would pass.
    /// </summary>
    private static bool UsableWord(string word) => !string.IsNullOrWhiteSpace(word) && word.Trim().Length <= 100 && !word.Any(char.IsControl);

    /// <summary>
    /// A null account id always gives false; the word is trimmed and compared case-insensitively.
    /// </summary>
    public bool IsConfirmedLearned(string? accountId, string word) => accountId is not null &&
        ConfirmedLearnedWords.TryGetValue(accountId, out var words) && words.Contains(word.Trim(), StringComparer.OrdinalIgnoreCase);

    public void ConfirmLearned(string accountId, string word)
    {
        // The first word for an account creates its list, and a trimmed word is added only once
        // regardless of case.
        if (string.IsNullOrWhiteSpace(accountId) || accountId.Length > 100 || !UsableWord(word)) throw new ArgumentException("请选择有效账号和单词。");
        if (!ConfirmedLearnedWords.TryGetValue(accountId, out var words)) ConfirmedLearnedWords[accountId] = words = new();
        if (!words.Contains(word.Trim(), StringComparer.OrdinalIgnoreCase)) words.Add(word.Trim());
    }

    // A repeated word is terminology, not clutter: move its record to the front and count it once per query.
    public void RecordLookup(string word, DateTimeOffset? when = null)
    {
        if (!UsableWord(word)) return;
        word = word.Trim();
        var existing = SearchHistory.FirstOrDefault(item => item.Word.Equals(word, StringComparison.OrdinalIgnoreCase));
        SearchHistory.RemoveAll(item => item.Word.Equals(word, StringComparison.OrdinalIgnoreCase));
        // The old count is carried forward and incremented in long arithmetic, then clamped to
        // int.MaxValue so it cannot wrap; a word counted 3 times returns to the front with 4 and
        // the new spelling and time.
        SearchHistory.Insert(0, new SearchHistoryEntry { Word = word, LastSearched = when ?? DateTimeOffset.Now, LookupCount = existing is null ? 1 : (int)Math.Min(int.MaxValue, existing.LookupCount + 1L) });
        // Entries past HistoryLimit are cut from the tail, which holds the oldest lookups.
        if (SearchHistory.Count > HistoryLimit) SearchHistory.RemoveRange(HistoryLimit, SearchHistory.Count - HistoryLimit);
        History = SearchHistory.Select(item => item.Word).ToList();
    }

    public void RemoveLookup(string word)
    {
        // The word is matched case-insensitively but not trimmed, and History is then rebuilt to
        // match.
        SearchHistory.RemoveAll(item => item.Word.Equals(word, StringComparison.OrdinalIgnoreCase));
        History = SearchHistory.Select(item => item.Word).ToList();
    }

    public void ClearHistory()
    {
        // Both lists are emptied in memory only; nothing is written until Save runs.
        SearchHistory.Clear(); History.Clear();
    }

    /// <summary>
    /// Save ignores the result, while TrySave returns whether the file was written.
    /// </summary>
    public void Save() => TrySave();
    internal bool TrySave()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a ".tmp" file and then moving it over the target means a failed write
            // leaves the previous preferences.json in place.
            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this));
            File.Move(temporaryPath, _path, true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A settings-file fault must not end a vocabulary session or discard the in-memory preference.
            return false;
        }
    }
}

// Keep the shortcut vocabulary shared by settings and input handling in one place.
public sealed record ShortcutDefinition(string Id, string Label, string Default, bool Global = false);

public static class ShortcutDefinitions
{
    /// <summary>
    /// The first three entries are marked global; Load restores any missing id from this list's
    /// Default value.
    /// </summary>
    public static IReadOnlyList<ShortcutDefinition> All { get; } =
    [
        new("clipboard", "查询剪贴板（全局）", "Ctrl+Alt+D", true),
        new("screenshot", "截图翻译（全局）", "Ctrl+Alt+S", true),
        new("search", "悬浮快查条（全局）", "Ctrl+L", true),
        new("history", "查词历史", "Ctrl+H"),
        new("toggleWord", "加入或移出云词本", "Ctrl+Enter"),
        new("back", "后退", "Alt+Left"),
        new("forward", "前进", "Alt+Right"),
        new("translation", "打开段落翻译", "Ctrl+T"),
        new("translate", "开始段落翻译", "Ctrl+Shift+Enter")
    ];
}

// Keeping repeated searches in one durable row preserves an auditable history without noise.
public sealed class SearchHistoryEntry
{
    public string Word { get; set; } = "";
    public DateTimeOffset? LastSearched { get; set; }
    /// <summary>
    /// Defaults to 1 so that an entry always counts at least one lookup.
    /// </summary>
    public int LookupCount { get; set; } = 1;

    /// <summary>
    /// DisplayTime is computed on read and kept out of the saved JSON; entries without a timestamp,
    /// such as those copied from History, show the fallback text.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayTime => LastSearched?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "较早的查询";

    /// <summary>
    /// Returning only the word lets any list that displays entries through ToString show just the
    /// words.
    /// </summary>
    public override string ToString() => Word;
}
