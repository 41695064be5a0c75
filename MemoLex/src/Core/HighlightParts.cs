/*
 * Finds which Chinese terms in a translation stand for an English source word, and cuts text into
 * highlighted and plain runs. TranslationTerms gathers candidate meanings through the caller's
 * lookup for the source word and its matched forms. It keeps only those that literally occur in
 * the translation and drops any that overlap meanings of other content words in the sentence. It
 * returns nothing when highlighting would mark more spans than the word occurs in the English.
 * ChineseMeanings supplies the candidate terms from definition text, and Split produces the runs
 * used for that final count.
 */
namespace MemoLex.Core;

public sealed record HighlightPart(string Text, bool Highlighted);

public static class TextHighlights
{
    /// <summary>
    /// Case-insensitive set of English words skipped when collecting competing meanings.
    /// </summary>
    static readonly HashSet<string> FunctionWords = new(
        "a an the and or but of to in on at by with from for as is are was were be been being it its this that these those i you he she we they me him her us them my your his our their"
            .Split(' '), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Generic Chinese terms that are never returned as highlights.
    /// </summary>
    static readonly HashSet<string> VagueMeanings = new(
        "事情 东西 情况 方面 部分 某事 某人 一种 其他 有关 相关 表示 进行 作为"
            .Split(' '), StringComparer.Ordinal);

    public static IReadOnlySet<string> TranslationTerms(
        string? english, string? translation, string sourceWord,
        IReadOnlySet<string> matchedWords, Func<string, string?> lookup,
        IEnumerable<string>? explicitTerms = null, bool aligned = true)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        // An empty set comes back for unaligned pairs, a blank sentence or translation, or a
        // multi-word source.
        if (!aligned || string.IsNullOrWhiteSpace(english) || string.IsNullOrWhiteSpace(translation)
            || sourceWord.Any(char.IsWhiteSpace)) return result;

        // Case-insensitive, and always holds the source word even when matchedWords lacks it.
        var targets = new HashSet<string>(matchedWords, StringComparer.OrdinalIgnoreCase) { sourceWord };
        var sentenceWords = System.Text.RegularExpressions.Regex.Matches(
                english, @"[A-Za-zÀ-ÖØ-öø-ÿ]+(?:['’-][A-Za-zÀ-ÖØ-öø-ÿ]+)*")
            .Select(match => match.Value).ToArray();
        // This count later caps how many highlighted spans the translation may contain.
        var sourceOccurrences = sentenceWords.Count(targets.Contains);
        if (sourceOccurrences == 0) return result;
        // Distinct is case-insensitive, so each inflected form seen in the sentence is looked up
        // once.
        var rawMeanings = new HashSet<string>(ChineseMeanings(lookup(sourceWord)), StringComparer.Ordinal);
        foreach (var mapped in sentenceWords.Where(targets.Contains).Distinct(StringComparer.OrdinalIgnoreCase))
            rawMeanings.UnionWith(ChineseMeanings(lookup(mapped)));
        // Explicit terms are accepted only when they are 2 to 12 CJK characters long, with nothing
        // else in the string.
        if (explicitTerms is not null)
            foreach (var term in explicitTerms)
                if (System.Text.RegularExpressions.Regex.IsMatch(term, @"^[\u3400-\u9fff]{2,12}$"))
                    rawMeanings.Add(term);
        // Substring test is ordinal, so a term must appear verbatim in the translation.
        rawMeanings.RemoveWhere(term => VagueMeanings.Contains(term) || !translation.Contains(term, StringComparison.Ordinal));
        if (rawMeanings.Count == 0) return result;

        // At most 64 distinct other content words contribute meanings, which bounds lookup calls
        // on long sentences.
        var competing = sentenceWords.Where(word => !targets.Contains(word) && !FunctionWords.Contains(word))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(64)
            .SelectMany(word => ChineseMeanings(lookup(word))).ToArray();
        // A term is dropped if it contains, or is contained in, any competing meaning.
        rawMeanings.RemoveWhere(term => competing.Any(other => other.Contains(term, StringComparison.Ordinal)
            || term.Contains(other, StringComparison.Ordinal)));
        // For example, if the word occurs once but its term appears twice in the translation, 2 >
        // 1 and nothing is highlighted.
        if (Split(translation, rawMeanings).Count(part => part.Highlighted) > sourceOccurrences)
            return result;
        return rawMeanings;
    }

    /// <summary>
    /// Regex takes CJK runs of 2 to 16 characters; a longer run is cut into greedy 16-character
    /// chunks.
    /// </summary>
    public static IReadOnlySet<string> ChineseMeanings(string? definition)
    {
        var values = new HashSet<string>(StringComparer.Ordinal);
        foreach (System.Text.RegularExpressions.Match match in
            System.Text.RegularExpressions.Regex.Matches(definition ?? "", @"[\u3400-\u9fff]{2,16}"))
        {
            var value = match.Value;
            // Runs of 13 to 16 characters are not kept whole.
            if (value.Length is >= 2 and <= 12) values.Add(value);
            // A run ending in 的 also yields its stem, so a 3-character run gives itself plus a
            // 2-character term, and a 13-character one gives a 12-character stem.
            if (value.EndsWith('的') && value.Length >= 3) values.Add(value[..^1]);
        }
        return values;
    }

    /// <summary>
    /// Matches are case-insensitive, culture-invariant and non-overlapping, taken left to right.
    /// Concatenating the parts' Text gives back the input.
    /// </summary>
    public static IReadOnlyList<HighlightPart> Split(string text, IEnumerable<string> terms)
    {
        // Longest first, so at a shared start position the regex alternation prefers the longer
        // term.
        var normalized = terms.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct()
            .OrderByDescending(value => value.Length).ToArray();
        // With no usable terms the whole text, even an empty one, is one plain part.
        if (normalized.Length == 0) return [new HighlightPart(text, false)];

        var result = new List<HighlightPart>();
        var position = 0;
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
            text, string.Join("|", normalized.Select(System.Text.RegularExpressions.Regex.Escape)),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            // Plain gap between the previous match and this one.
            if (match.Index > position) result.Add(new(text[position..match.Index], false));
            result.Add(new(match.Value, true));
            position = match.Index + match.Length;
        }
        // Trailing text after the last match; an empty text with terms yields an empty list.
        if (position < text.Length) result.Add(new(text[position..], false));
        return result;
    }
}
