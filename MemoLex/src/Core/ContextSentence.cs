/*
 * Pulls, from a looked-up paragraph, the sentence that holds a word, the matching slice of its
 * translation, and a fill-in-the-blank copy of that sentence. English text is split after terminal
 * punctuation plus whitespace or at newlines, then pieces that end in an abbreviation are
 * rejoined. Matching goes through ExampleText.Tokenize and NormalizeLookup, so ContainsWord,
 * ExtractSentenceForWord and BlankOutWord compare the same token forms. Results are collapsed to
 * one line and capped in length.
 */
using System.Text.RegularExpressions;

namespace MemoLex.Core;

/// <param name="Source">来源标签，默认 "查词保存"。</param>
public sealed record ContextSentenceItem(
    string Id,
    string Word,
    string Sentence,
    string Translation = "",
    string Source = "查词保存",
    string? MatchedForm = null,
    DateTimeOffset SavedAt = default,
    int ReviewCount = 0,
    DateTimeOffset? LastReviewedAt = null
);

/// <summary>
/// 从查词上下文里抽出「所在句 + 句译」的纯工具。
/// 语境词条保存的是所在句，而不是整段。
/// 纯字符串逻辑，无 WPF/系统依赖，以便单元测试。
/// </summary>
public static partial class ContextSentenceHelper
{
    /// <summary>
    /// The lookbehind keeps the punctuation on the preceding sentence. A split needs whitespace
    /// after it, so "3.14" stays whole.
    /// </summary>
    [GeneratedRegex(@"(?<=[\.\!\?。！？])\s+|\r?\n+", RegexOptions.CultureInvariant)]
    private static partial Regex SentenceSplitPattern();

    /// <summary>
    /// Entries have no trailing dot and are compared case-insensitively with the word before a
    /// final dot.
    /// </summary>
    private static readonly HashSet<string> Abbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        "mr", "mrs", "ms", "dr", "prof", "st", "vs", "etc", "eg", "ie",
        "fig", "no", "vol", "pp", "inc", "ltd", "co"
    };

    /// <summary>
    /// 在 <paramref name="paragraph"/> 里找「包含 <paramref name="word"/> 的那一句」。
    /// 优先按 matchedForm 匹配，再按原词匹配，最后按词干前缀兜底；都找不到则回退第一句。
    /// </summary>
    public static string ExtractSentenceForWord(string paragraph, string word, string? matchedForm = null)
    {
        if (string.IsNullOrWhiteSpace(paragraph)) return "";

        // Turns CRLF and lone CR into LF so the newline split behaves the same for every input.
        var normalized = paragraph.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        var sentences = SplitEnglishSentences(normalized);

        var candidates = new List<string>();
        // matchedForm goes first so the inflected form actually seen in the text outranks the
        // headword.
        if (!string.IsNullOrWhiteSpace(matchedForm)) candidates.Add(matchedForm.Trim());

        // 原词与 matchedForm 不同时也试一下。
        if (!string.IsNullOrWhiteSpace(word) &&
            !candidates.Any(t => t.Equals(word.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            candidates.Add(word.Trim());
        }

        // Candidates form the outer loop, so any sentence holding the first candidate beats an
        // earlier sentence holding only the second.
        foreach (var form in candidates)
        {
            foreach (var sentence in sentences)
                if (ContainsWord(sentence, form)) return TrimSentence(sentence);
        }

        // 兜底：按词干前缀匹配（长于 4 个字母时去掉结尾的 e，如 save → sav 可命中 saving/saved）。
        if (!string.IsNullOrWhiteSpace(word) && word.Trim().Length >= 4)
        {
            var w0 = word.Trim().ToLowerInvariant();
            // "store" (5 letters) becomes "stor" and can match "storing"; a 4-letter word like
            // "save" keeps its e.
            if (w0.Length > 4 && w0.EndsWith('e')) w0 = w0[..^1];
            foreach (var sentence in sentences)
            {
                // Tokens whose LookupWord is null are skipped.
                foreach (var tok in ExampleText.Tokenize(sentence))
                {
                    var lookup = tok.LookupWord;
                    if (lookup is not null
                        && lookup.StartsWith(w0, StringComparison.OrdinalIgnoreCase))
                        return TrimSentence(sentence);
                }
            }
        }

        // With no match of any kind, the first sentence is returned.
        return TrimSentence(sentences.FirstOrDefault() ?? normalized);
    }

    /// <summary>
    /// 从完整段落译文里挑出「对应那一句」的译文。
    /// 原文与译文分别拆句，按位置对齐。
    /// 句数不一致或定位不到时，退回整段译文，不做近似对齐。
    /// </summary>
    public static string ExtractTranslationHint(string? sourceParagraph, string? fullTranslation, string selectedSentence)
    {
        if (string.IsNullOrWhiteSpace(fullTranslation)) return "";

        var normalized = fullTranslation.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        var src = (sourceParagraph ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();

        // The translation is split the Chinese way, which breaks after 。！？!? even with no
        // whitespace following.
        var srcSentences = SplitEnglishSentences(src);
        var transSentences = SplitChineseSentences(normalized);

        // Alignment is tried only for multi-sentence sources with equal counts. For example, 3
        // source sentences against 2 translated ones return the whole translation.
        if (srcSentences.Count > 1 && transSentences.Count == srcSentences.Count && !string.IsNullOrWhiteSpace(selectedSentence))
        {
            // A sentence matches by trimmed equality or by containment, case-insensitively, and
            // the first match wins.
            var idx = srcSentences.FindIndex(s =>
                TrimSentence(s).Equals(selectedSentence, StringComparison.OrdinalIgnoreCase) ||
                s.Contains(selectedSentence, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0 && idx < transSentences.Count) return TrimTranslation(transSentences[idx]);
        }

        // 无法按句对齐，退整段。
        return TrimTranslation(normalized);
    }

    /// <summary>
    /// 按句匹配：目标词经 ExampleText.NormalizeLookup 归一后比较。
    /// 短语（含空格）做子串匹配；单词做完整词元匹配，避免查 cat 命中句里的 category。
    /// </summary>
    public static bool ContainsWord(string sentence, string word)
    {
        if (string.IsNullOrWhiteSpace(sentence) || string.IsNullOrWhiteSpace(word)) return false;

        // Phrase detection looks at the normalized form, but the substring test uses the raw
        // trimmed word. A single word must equal a whole token, so "cat" misses "category".
        var target = ExampleText.NormalizeLookup(word.Trim());
        if (target.Contains(' '))
            return sentence.Contains(word.Trim(), StringComparison.OrdinalIgnoreCase);

        foreach (var part in ExampleText.Tokenize(sentence))
            if (part.LookupWord is not null && part.LookupWord.Equals(target, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// 把句子里命中目标词的那个词元，换成「______」。
    /// 空格和标点原样保留，其余词元逐字拼回，所以除目标词外整句原文不变。
    /// </summary>
    public static string BlankOutWord(string sentence, string word, string? matchedForm = null)
    {
        if (string.IsNullOrWhiteSpace(sentence) || string.IsNullOrWhiteSpace(word)) return sentence;

        // Every token equal to either target is blanked. The prefix fallback fires only while
        // nothing has been blanked yet.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ExampleText.NormalizeLookup(word.Trim()) };
        if (!string.IsNullOrWhiteSpace(matchedForm))
            targets.Add(ExampleText.NormalizeLookup(matchedForm.Trim()));

        var parts = ExampleText.Tokenize(sentence);
        var replaced = false;
        var sb = new System.Text.StringBuilder(sentence.Length + 8);
        // 与 ExtractSentenceForWord 同样的词干前缀兜底；前缀命中只替换尚未替换时的第一个。
        var w0 = word.Trim().ToLowerInvariant();
        if (w0.Length > 4 && w0.EndsWith('e')) w0 = w0[..^1];
        foreach (var part in parts)
        {
            if (part.LookupWord is not null
                && (targets.Contains(part.LookupWord)
                    || (!replaced && w0.Length >= 4
                        && part.LookupWord.StartsWith(w0, StringComparison.OrdinalIgnoreCase))))
            {
                sb.Append("______");
                replaced = true;
            }
            else
            {
                sb.Append(part.Text);
            }
        }
        return sb.ToString();
    }

    private static List<string> SplitEnglishSentences(string text)
    {
        // Each piece is trimmed, inner whitespace is collapsed to single spaces, and empty pieces
        // are dropped.
        var raw = SentenceSplitPattern()
            .Split(text)
            .Select(s => Regex.Replace(s.Trim(), @"\s+", " "))
            .Where(s => s.Length > 0)
            .ToList();
        if (raw.Count <= 1) return raw;

        // 缩写后的「.」不结句：Dr. / No. / 单字母缩写（J.）结尾的片段与下一片段合并。
        var merged = new List<string>(raw.Count);
        foreach (var s in raw)
        {
            // Merging repeats along a chain. "Dr.", "J." and "Smith went." first become "Dr. J.",
            // which still ends in a single letter, so the result is one sentence.
            if (merged.Count > 0 && EndsWithAbbreviation(merged[^1]))
                merged[^1] += " " + s;
            else
                merged.Add(s);
        }
        return merged;
    }

    private static List<string> SplitChineseSentences(string text) =>
        Regex.Split(text, @"(?<=[。！？!?])\s*|\r?\n+")
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

    private static bool EndsWithAbbreviation(string sentence)
    {
        if (!sentence.EndsWith('.')) return false;
        var body = sentence[..^1];
        // The tail is the text after the last space, tab, parenthesis or quote. In "(see Fig." the
        // tail is "Fig", which is in the set.
        var cut = body.LastIndexOfAny(new[] { ' ', '\t', '(', '"', '\'' });
        var tail = cut >= 0 ? body[(cut + 1)..] : body;
        return tail.Length is >= 1 and <= 4 &&
               (Abbreviations.Contains(tail) || (tail.Length == 1 && char.IsLetter(tail[0])));
    }

    private static string TrimSentence(string sentence)
    {
        var oneLine = Regex.Replace(sentence.Trim(), @"\s+", " ");
        // Text over 320 chars keeps its first 317, minus trailing spaces, plus "…".
        return oneLine.Length > 320 ? oneLine[..317].TrimEnd() + "…" : oneLine;
    }

    private static string TrimTranslation(string translation)
    {
        var oneLine = Regex.Replace(translation.Trim(), @"\s+", " ");
        // The same capping is used here, with a limit of 260 chars and a 257-char cut.
        return oneLine.Length > 260 ? oneLine[..257].TrimEnd() + "…" : oneLine;
    }
}
