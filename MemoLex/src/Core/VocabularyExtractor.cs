/*
 * Picks study-worthy vocabulary from free text using a local dictionary. Each token is resolved to
 * a dictionary headword, moved to its base form when the entry names one, and filtered against
 * stop words, missing meanings and duplicates. Very frequent words without a core exam tag are
 * dropped, as are untagged words that are fairly frequent. Survivors are scored by exam priority,
 * rarity and length, then returned best first, ties kept in text order, up to the limit.
 */
namespace MemoLex.Core;

public sealed record ExtractedVocabularyItem(
    string Word, string Phonetic, string Meaning,
    IReadOnlyList<string> Tags, int FrequencyRank);

public static class VocabularyExtractor
{
    /// <summary>
    /// Case-insensitive common words never returned, checked on the resolved word, the lemma and
    /// the final headword.
    /// </summary>
    static readonly HashSet<string> StopWords = new(
        (
            "about above across after again against almost alone along already also although always among another anyone anything " +
            "around away back because become becomes been before began begin behind being below beside best better between " +
            "both bring built call called came cannot care case change children city clear close come comes coming could " +
            "country course days different does doing done down during each early easy either else enough even ever every " +
            "everyone everything example face fact family feel felt find first five found four from full gave general " +
            "getting give given gives going good great group hand hard have having head hear heard help here high himself " +
            "herself itself hold home hope hour house however human idea important inside instead into just keep kept kind " +
            "knew know known knows large last late later lead learn least leave left less life light like likely line " +
            "little live living local long look looked looking looks made make makes making many matter maybe mean means " +
            "meet might mind minute money month more morning most mother move much must myself name near need needs never " +
            "next night nothing number often once only open order other others ourselves outside over part past people " +
            "perhaps person place plan play point possible power present problem public quite rather read ready real really " +
            "reason right room said same school second seem seemed seems seen self send sense service several shall short " +
            "should show shown side simple since small social some someone something sometimes soon sorry sound speak start " +
            "state stay still stop story strong student study such sure system take taken takes taking talk tell than thank " +
            "that their them themselves then there these they thing things think thinking third this those though thought " +
            "three through time times today together told took toward towards true turn turned twenty under understand " +
            "until upon used using usually very view voice wait walk want wanted water week well went were what whatever " +
            "when where whether which while white whole whom whose will with within without woman women word words work " +
            "worked working works world would write written wrong year years young your yourself yourselves").Split(' '),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tag codes from an entry's tag field mapped to a display label and priority. Priority 30 or
    /// more counts as a core exam; the highest priority found becomes the base score.
    /// </summary>
    static readonly Dictionary<string, (string Label, int Priority)> TagInfo = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gre"] = ("GRE", 55), ["ielts"] = ("IELTS", 42), ["toefl"] = ("TOEFL", 42),
        ["ky"] = ("考研", 38), ["cet6"] = ("CET-6", 30), ["cet4"] = ("CET-4", 18),
        ["gk"] = ("高考", 10), ["zk"] = ("中考", 4),
    };

    public static IReadOnlyList<ExtractedVocabularyItem> Extract(
        string text, LocalDictionary dictionary, int limit = 24)
    {
        // Blank text or a non-positive limit returns an empty list.
        if (string.IsNullOrWhiteSpace(text) || limit <= 0) return [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ranked = new List<(ExtractedVocabularyItem Item, int Score, int Order)>();
        var order = 0;

        foreach (var token in ExampleText.Tokenize(text))
        {
            // Tokens without a lookup word or outside 4 to 32 characters are skipped before any
            // dictionary call.
            if (token.LookupWord is not { Length: >= 4 and <= 32 } raw) continue;
            var candidate = ExampleText.ResolveLookupWord(raw, word => dictionary.Lookup(word) is not null);
            if (candidate.Length < 4 || StopWords.Contains(candidate)) continue;
            var entry = dictionary.Lookup(candidate);
            if (entry is null || string.IsNullOrWhiteSpace(entry.DisplayMeaning)) continue;

            // When the exchange field names a base form of 4 or more characters differing from the
            // headword, that base entry replaces this one if it has a meaning.
            var lemma = ExtractLemma(entry.exchange);
            if (lemma is not null && lemma.Length >= 4 && !lemma.Equals(entry.word, StringComparison.OrdinalIgnoreCase))
            {
                // A stop-word base form discards the whole token, not just the substitution.
                if (StopWords.Contains(lemma)) continue;
                var baseEntry = dictionary.Lookup(lemma);
                if (baseEntry is not null && !string.IsNullOrWhiteSpace(baseEntry.DisplayMeaning)) entry = baseEntry;
            }

            var word = entry.word.Trim();
            // Case-insensitive dedupe on the final headword, so the first occurrence fixes the
            // item's order.
            if (word.Length < 4 || StopWords.Contains(word) || !seen.Add(word)) continue;

            var examTags = (entry.tag ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var examPriority = 0;
            var hasCoreExam = false;
            var labels = new List<string>(4);
            foreach (var tag in examTags)
            {
                if (!TagInfo.TryGetValue(tag, out var info)) continue;
                if (info.Priority > examPriority) examPriority = info.Priority;
                // Core exam tags exempt a word from the high-frequency cut below.
                if (info.Priority >= 30) hasCoreExam = true;
                // Up to three distinct labels, in the order the tags appear.
                if (labels.Count < 3 && !labels.Contains(info.Label)) labels.Add(info.Label);
            }

            var rank = dictionary.FrequencyRank(word);
            // An unranked word (int.MaxValue) is stored as 0 and scored as unranked.
            var frequency = rank == int.MaxValue ? 0 : rank;
            // Ranks 1 to 750 are dropped unless a core exam tag is present.
            var common = frequency > 0 && frequency <= 750 && !hasCoreExam;
            if (common) continue;
            // Untagged words ranked 1 to 1800 are dropped too; unranked untagged words survive.
            if (labels.Count == 0 && frequency > 0 && frequency <= 1800) continue;

            // For example, tags "cet4 cet6", rank 3000, length 8: 30 + 24 + 4 = 58.
            var score = examPriority;
            if (frequency == 0) score += 22;
            else if (frequency >= 5000) score += 32;
            else if (frequency >= 2500) score += 24;
            else if (frequency >= 1200) score += 14;
            else score += 5;
            if (word.Length >= 9) score += 8;
            else if (word.Length >= 7) score += 4;

            var meaning = CompactMeaning(entry.DisplayMeaning);
            // Slashes are trimmed from both ends of the phonetic.
            var phonetic = string.IsNullOrWhiteSpace(entry.phonetic) ? "" : entry.phonetic.Trim('/');
            ranked.Add((new ExtractedVocabularyItem(word, phonetic, meaning, labels, frequency), score, order++));
        }

        // Sorting by score and then by appearance order keeps ties in text order before the limit
        // is applied.
        return ranked.OrderByDescending(item => item.Score)
            .ThenBy(item => item.Order)
            .Take(limit)
            .Select(item => item.Item)
            .ToArray();
    }

    /// <summary>
    /// Returns the first "0:" part of the slash-separated exchange field that has 4 or more
    /// characters and no space, otherwise null.
    /// </summary>
    static string? ExtractLemma(string? exchange)
    {
        if (string.IsNullOrWhiteSpace(exchange)) return null;
        foreach (var part in exchange.Split('/'))
        {
            if (!part.StartsWith("0:", StringComparison.Ordinal)) continue;
            var lemma = part[2..].Trim();
            if (lemma.Length >= 4 && !lemma.Contains(' ')) return lemma;
        }
        return null;
    }

    /// <summary>
    /// Normalises line endings, drops blank lines, joins the first two with a space, and cuts the
    /// result to 72 characters plus an ellipsis.
    /// </summary>
    static string CompactMeaning(string displayMeaning)
    {
        var lines = displayMeaning.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var meaning = string.Join(" ", lines.Take(2));
        return meaning.Length <= 72 ? meaning : meaning[..72] + "…";
    }
}
