/*
 * Picks study-worthy vocabulary out of free text using a LocalDictionary. Extract tokenizes the
 * text and resolves each token to a dictionary entry, folding inflected forms into their base form
 * through ExtractLemma. It drops stop words and repeats, then filters and scores each word by its
 * exam tags and frequency rank. CompactMeaning shortens the gloss, and the best-scoring items are
 * returned up to the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MemoLex.Core;
public static class VocabularyExtractor
{
    // ---- 高频停用词：这些常见词不进入生词池 ----------------------------------
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "about","above","across","after","again","against","almost","alone","along",
        "already","also","although","always","among","another","anyone","anything",
        "around","away","back","because","become","becomes","been","before","began",
        "begin","behind","being","below","beside","best","better","between","both",
        "bring","built","call","called","came","cannot","care","case","change",
        "children","city","clear","close","come","comes","coming","could","country",
        "course","days","different","does","doing","done","down","during","each",
        "early","easy","either","else","enough","even","ever","every","everyone",
        "everything","example","face","fact","family","feel","felt","find","first",
        "five","found","four","from","full","gave","general","getting","give",
        "given","gives","going","good","great","group","hand","hard","have","having",
        "head","hear","heard","help","here","high","himself","herself","itself",
        "hold","home","hope","hour","house","however","human","idea","important",
        "inside","instead","into","just","keep","kept","kind","knew","know","known",
        "knows","large","last","late","later","lead","learn","least","leave","left",
        "less","life","light","like","likely","line","little","live","living",
        "local","long","look","looked","looking","looks","made","make","makes",
        "making","many","matter","maybe","mean","means","meet","might","mind","minute",
        "money","month","more","morning","most","mother","move","much","must",
        "myself","name","near","need","needs","never","next","night","nothing",
        "number","often","once","only","open","order","other","others","ourselves",
        "outside","over","part","past","people","perhaps","person","place","plan",
        "play","point","possible","power","present","problem","public","quite",
        "rather","read","ready","real","really","reason","right","room","said",
        "same","school","second","seem","seemed","seems","seen","self","send","sense",
        "service","several","shall","short","should","show","shown","side","simple",
        "since","small","social","some","someone","something","sometimes","soon",
        "sorry","sound","speak","start","state","stay","still","stop","story",
        "strong","student","study","such","sure","system","take","taken","takes",
        "taking","talk","tell","than","thank","that","their","them","themselves",
        "then","there","these","they","thing","things","think","thinking","third",
        "this","those","though","thought","three","through","time","times","today",
        "together","told","took","toward","towards","true","turn","turned","twenty",
        "under","understand","until","upon","used","using","usually","very","view",
        "voice","wait","walk","want","wanted","water","week","well","went","were",
        "what","whatever","when","where","whether","which","while","white","whole",
        "whom","whose","will","with","within","without","woman","women","word",
        "words","work","worked","working","works","world","would","write","written",
        "wrong","year","years","young","your","yourself","yourselves",
    };

    // ---- tag 权威度：GRE 最高，依次递减 -------------------------------------
    private static readonly Dictionary<string, (string Label, int Strength)> TagInfo = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gre"]  = ("GRE", 55),
        ["ielts"]= ("IELTS", 42),
        ["toefl"]= ("TOEFL", 42),
        ["ky"]   = ("考研", 38),
        ["cet6"] = ("CET-6", 30),
        ["cet4"] = ("CET-4", 18),
        ["gk"]   = ("高考", 10),
        ["zk"]   = ("中考", 4),
    };

    /// <summary>
    /// Returns at most limit items, highest score first; ties keep the order in which words first
    /// passed the filters.
    /// </summary>
    public static IReadOnlyList<ExtractedVocabularyItem> Extract(string text, LocalDictionary dictionary, int limit = 24)
    {
        // Empty text or a non-positive limit yields an empty array without touching the
        // dictionary.
        if (string.IsNullOrWhiteSpace(text) || limit <= 0)
            return Array.Empty<ExtractedVocabularyItem>();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scored = new List<(ExtractedVocabularyItem Item, int Score, int Order)>();
        int order = 0;

        foreach (var t in ExampleText.Tokenize(text))
        {
            // Skips null lookup words and any outside 4 to 32 characters; the accepted one is
            // bound to raw.
            if (t.LookupWord is not { Length: >= 4 and <= 32 } raw) continue;

            // 先按词尾变化回查词典中存在的形式。
            var resolved = ExampleText.ResolveLookupWord(raw, w => dictionary.Lookup(w) is not null);
            // The callback lets ResolveLookupWord test candidate forms against the dictionary; a
            // short or stop-word result ends processing of this token.
            if (resolved.Length < 4 || StopWords.Contains(resolved)) continue;
            var entry = dictionary.Lookup(resolved);
            if (entry is null || string.IsNullOrWhiteSpace(entry.DisplayMeaning)) continue;

            // exchange 里的 0: 项为原型，优先归一到原型。
            var lemma = ExtractLemma(entry.exchange);
            // Only a lemma of at least 4 characters that differs from the headword triggers the
            // switch to the base-form entry.
            if (lemma is { Length: >= 4 } && !lemma.Equals(entry.word, StringComparison.OrdinalIgnoreCase))
            {
                // 原形在停用词表里就不上报
                if (StopWords.Contains(lemma)) continue;
                // If the lemma has no entry or no meaning, the inflected entry is kept instead.
                if (dictionary.Lookup(lemma) is { } lemmaEntry && !string.IsNullOrWhiteSpace(lemmaEntry.DisplayMeaning))
                    entry = lemmaEntry;
            }

            var word = entry.word.Trim();
            if (word.Length < 4 || StopWords.Contains(word)) continue;
            // Deduplication is by final headword, case-insensitive, so different inflections of
            // one lemma are reported once.
            if (!seen.Add(word)) continue;

            // —— 硬过滤：tag 与词频 ——
            {
                // Tags are space-separated; a null tag list is treated as empty, and tags missing
                // from TagInfo are ignored.
                var tagList = ((entry.tag ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
                int maxStrength = 0;
                bool authoritative = false;
                var labels = new List<string>(4);
                foreach (var tg in tagList)
                {
                    if (!TagInfo.TryGetValue(tg, out var info)) continue;
                    if (info.Strength > maxStrength) maxStrength = info.Strength;
                    if (info.Strength >= 30) authoritative = true;
                    // At most three distinct labels are kept, while maxStrength still reflects
                    // every recognised tag.
                    if (labels.Count < 3 && !labels.Contains(info.Label)) labels.Add(info.Label);
                }

                // 1) 词频：无排名视为 0（不常见）。
                var rank = dictionary.FrequencyRank(word);
                // An unranked word (int.MaxValue) becomes 0, and 0 counts as uncommon throughout
                // the checks below.
                int f = rank == int.MaxValue ? 0 : rank;
                // Words ranked 1 to 750 survive only with a tag of strength 30 or more; a
                // CET-4-only word at rank 500 is dropped. The inner check then removes untagged
                // words ranked 751 to 1800, so an untagged word at rank 1000 is also dropped.
                if (f <= 0 || f > 750 || authoritative)   // 权威 tag 免于频率线
                {
                    // 2) 无 tag 时要求词频足够低。
                    if (labels.Count > 0 || f <= 0 || f > 1800)
                    {
                        // —— 通过：综合分 = tag 权威度 + 词频奖励 + 长度 ——
                        int score = maxStrength;
                        // Worked example: a GRE word with no rank and 7 letters scores 55 + 22 + 4
                        // = 81. A CET-6 word at rank 500 with 9 letters scores 30 + 5 + 8 = 43.
                        if (f == 0) score += 22;                    // 不常见词加分
                        else if (f >= 5000) score += 32;
                        else if (f >= 2500) score += 24;
                        else if (f >= 1200) score += 14;
                        else score += 5;
                        if (word.Length >= 9) score += 8;
                        else if (word.Length >= 7) score += 4;

                        string meaning = CompactMeaning(entry.DisplayMeaning);
                        // Surrounding slashes are stripped from the phonetic; a missing phonetic
                        // becomes an empty string.
                        string phon = string.IsNullOrWhiteSpace(entry.phonetic) ? "" : entry.phonetic.Trim('/');

                        // order advances only for accepted words, which gives the tie-break its
                        // first-seen sequence.
                        scored.Add((
                            new ExtractedVocabularyItem(word, phon, meaning, labels, f),
                            score,
                            order++));
                    }
                }
            }
        }

        int take = Math.Min(limit, scored.Count);
        // The descending score sort is followed by ascending order, so equal scores keep their
        // text order before the list is cut to take items.
        return scored
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.Order)
            .Take(take)
            .Select(c => c.Item)
            .ToArray();
    }

    // exchange 字段：0:原型/p:过去式/d:过去分词/i:现在分词/3:第三人称单数/s:复数/r:比较/t:最高级
    private static string? ExtractLemma(string? exchange)
    {
        if (string.IsNullOrWhiteSpace(exchange)) return null;
        // Entries have the form key:value joined by slashes; only the 0: entry is used as the
        // lemma.
        foreach (var pair in exchange.Split('/'))
        {
            if (!pair.StartsWith("0:", StringComparison.Ordinal)) continue;
            var lemma = pair[2..].Trim();
            // A lemma shorter than 4 characters or containing a space is skipped, and the scan
            // continues to any later 0: entry.
            if (lemma.Length >= 4 && !lemma.Contains(' ')) return lemma;
        }
        // null means no usable base form, so Extract keeps the original entry.
        return null;
    }

    /// <summary>极简释义：前 2 个释义行拼接，超长截短。</summary>
    private static string CompactMeaning(string displayMeaning)
    {
        // Line endings are normalised to \n so that blank and whitespace-only lines are dropped
        // uniformly.
        var lines = displayMeaning.Replace("\r\n", "\n").Replace('\r', '\n')
                                   .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var joined = string.Join(" ", lines.Take(2));
        // A result longer than 72 characters is cut to 72 and given an ellipsis, which makes 73
        // characters in all.
        if (joined.Length > 72) joined = joined[..72] + "…";
        return joined;
    }
}
