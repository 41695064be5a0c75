/*
 * Picks a context sentence for a looked-up word out of a pasted paragraph, finds the matching
 * sentence in its translation, blanks the word out for a quiz, and parses tag strings. English
 * text is split at terminal punctuation followed by whitespace or at line breaks, and pieces that
 * follow short abbreviations are joined back. Word matching goes through ExampleText tokens: exact
 * forms are tried first, then a stem prefix. A translation sentence is chosen by index only when
 * both texts split into the same number of sentences. Returned text has its whitespace collapsed
 * and is cut to a fixed length with an ellipsis.
 */
using System.Text.RegularExpressions;

namespace MemoLex.Core;

public static partial class ContextSentenceHelper
{
    // Sentence terminator followed by whitespace, or line breaks.
    [GeneratedRegex(@"(?<=[\.\!\?。！？])\s+|\r?\n+", RegexOptions.CultureInvariant)]
    private static partial Regex SentenceSplitPattern();

    /// <summary>
    /// Checked case-insensitively by EndsWithAbbreviation: a piece ending in one of these plus a
    /// period, such as "Dr.", is not treated as the end of a sentence.
    /// </summary>
    private static readonly HashSet<string> Abbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        "mr", "mrs", "ms", "dr", "prof", "st", "vs", "etc", "eg", "ie", "fig", "no", "vol", "pp", "inc", "ltd", "co"
    };

    /// <summary>
    /// Picks the English sentence that contains the given look-up word. When it cannot find the
    /// word directly, falls back to a token starting with the word's stem, then to the first sentence.
    /// </summary>
    public static string ExtractSentenceForWord(string paragraph, string word, string? matchedForm = null)
    {
        if (string.IsNullOrWhiteSpace(paragraph))
        {
            return "";
        }

        // Every line ending becomes "\n" before splitting, so a lone "\r" also counts as a break.
        string normalized = paragraph.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        List<string> sentences = SplitEnglishSentences(normalized);

        // Try any candidate form first — useful when word == lemma but the original form is shown.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(matchedForm))
        {
            candidates.Add(matchedForm.Trim());
        }
        // The word is added only if it differs from matchedForm, ignoring case, so the same form
        // is not searched twice.
        if (!string.IsNullOrWhiteSpace(word) && !candidates.Any(t => t.Equals(word.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            candidates.Add(word.Trim());
        }

        // Candidate order outranks sentence order: a later sentence containing matchedForm wins
        // over an earlier sentence containing only the word.
        foreach (string candidate in candidates)
        {
            foreach (string sentence in sentences)
            {
                if (ContainsWord(sentence, candidate))
                {
                    return TrimSentence(sentence);
                }
            }
        }

        // Fall back to a prefix match - ignores suffix difference like run/running.
        if (!string.IsNullOrWhiteSpace(word) && word.Trim().Length >= 4)
        {
            // Words shorter than four characters skip prefix matching entirely.
            string lookup = word.Trim().ToLowerInvariant();
            // A trailing "e" is dropped from words longer than four, so "write" becomes "writ" and
            // matches "writing", while "make" stays whole.
            if (lookup.Length > 4 && lookup.EndsWith('e'))
            {
                lookup = lookup[..^1];
            }

            foreach (string sentence in sentences)
            {
                foreach (SentencePart part in ExampleText.Tokenize(sentence))
                {
                    if (part.LookupWord is { } value && value.StartsWith(lookup, StringComparison.OrdinalIgnoreCase))
                    {
                        return TrimSentence(sentence);
                    }
                }
            }
        }

        // With no match, the first sentence is used; normalized is only the fallback when
        // splitting yields no pieces.
        return TrimSentence(sentences.FirstOrDefault() ?? normalized);
    }

    public static string ExtractTranslationHint(string? sourceParagraph, string? fullTranslation, string? selectedSentence)
    {
        if (string.IsNullOrWhiteSpace(fullTranslation))
        {
            return "";
        }

        string normalized = fullTranslation.Replace("\r\n", "\n").Replace('\r', '\n').Trim();

        // If we can align to one English sentence, try to find the Chinese equivalent.
        List<string> enSentences = SplitEnglishSentences((sourceParagraph ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim());
        List<string> zhSentences = SplitChineseSentences(normalized);

        // Alignment by position needs more than one English sentence and equal counts; otherwise
        // the whole translation is returned.
        if (enSentences.Count > 1 && zhSentences.Count == enSentences.Count && !string.IsNullOrWhiteSpace(selectedSentence))
        {
            // Takes the first English sentence that equals the selected sentence after trimming or
            // contains it.
            int index = enSentences.FindIndex(s => TrimSentence(s).Equals(selectedSentence, StringComparison.OrdinalIgnoreCase)
                || s.Contains(selectedSentence!, StringComparison.OrdinalIgnoreCase));
            if (index >= 0 && index < zhSentences.Count)
            {
                return TrimTranslation(zhSentences[index]);
            }
        }

        return TrimTranslation(normalized);
    }

    public static bool ContainsWord(string? sentence, string word)
    {
        if (string.IsNullOrWhiteSpace(sentence) || string.IsNullOrWhiteSpace(word))
        {
            return false;
        }

        // A key that contains a space after normalization is matched with a plain case-insensitive
        // substring search of the trimmed word.
        string key = ExampleText.NormalizeLookup(word.Trim());
        if (key.Contains(' '))
        {
            return sentence.Contains(word.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // A single word must equal some token's LookupWord, ignoring case.
        foreach (SentencePart part in ExampleText.Tokenize(sentence))
        {
            if (part.LookupWord is not null && part.LookupWord.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces each token matching the word or its matched form with an underline. If no exact
    /// match has been blanked yet, the first token starting with the word's stem is blanked too.
    /// </summary>
    public static string BlankOutWord(string sentence, string word, string? matchedForm = null)
    {
        if (string.IsNullOrWhiteSpace(sentence) || string.IsNullOrWhiteSpace(word))
        {
            return sentence;
        }

        var lookupCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ExampleText.NormalizeLookup(word.Trim())
        };
        if (!string.IsNullOrWhiteSpace(matchedForm))
        {
            lookupCandidates.Add(ExampleText.NormalizeLookup(matchedForm.Trim()));
        }

        IReadOnlyList<SentencePart> parts = ExampleText.Tokenize(sentence);
        bool anyTarget = false;
        var result = new System.Text.StringBuilder(sentence.Length + 8);

        string fallbackStem = word.Trim().ToLowerInvariant();
        // Same stem rule as in ExtractSentenceForWord, and the stem is used only if it is at least
        // four characters long.
        if (fallbackStem.Length > 4 && fallbackStem.EndsWith('e')) fallbackStem = fallbackStem[..^1];

        foreach (SentencePart part in parts)
        {
            if (part.LookupWord is not null)
            {
                // Exact candidates are blanked every time. The stem match applies only while
                // nothing has been blanked, so with "write", "Writing helps; write daily" blanks
                // both "Writing" (stem) and "write" (exact).
                if (lookupCandidates.Contains(part.LookupWord)
                    || (!anyTarget && fallbackStem.Length >= 4 && part.LookupWord.StartsWith(fallbackStem, StringComparison.OrdinalIgnoreCase)))
                {
                    // Six underscores whatever the word's length, so the blank does not reveal it.
                    result.Append("______");
                    anyTarget = true;
                    continue;
                }
            }
            // Parts that do not match, including those with no LookupWord, are copied unchanged.
            result.Append(part.Text);
        }

        return result.ToString();
    }

    static List<string> SplitEnglishSentences(string text)
    {
        // Collapse whitespace and drop empty pieces.
        List<string> list = SentenceSplitPattern().Split(text)
            .Select(s => Regex.Replace(s.Trim(), @"\s+", " "))
            .Where(s => s.Length > 0)
            .ToList();

        // A single piece needs no abbreviation merging.
        if (list.Count <= 1)
        {
            return list;
        }

        // Merge false splits after abbreviations like "No." or "Mr." back into the previous piece.
        var merged = new List<string>(list.Count);
        foreach (string sentence in list)
        {
            // Merging chains: "Ask Mr." followed by "Smith now." becomes "Ask Mr. Smith now.", and
            // a joined piece that still ends in an abbreviation absorbs the next piece too.
            if (merged.Count > 0 && EndsWithAbbreviation(merged[^1]))
            {
                merged[^1] = merged[^1] + " " + sentence;
            }
            else
            {
                merged.Add(sentence);
            }
        }

        return merged;
    }

    static List<string> SplitChineseSentences(string text)
    {
        // Splits after 。！？!? or at line breaks. An ASCII period does not split here, and no
        // abbreviation merging is done.
        return Regex.Split(text, @"(?<=[。！？!?])\s*|\r?\n+")
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }

    static bool EndsWithAbbreviation(string sentence)
    {
        if (!sentence.EndsWith('.')) return false;
        string core = sentence[..^1];
        // The tail is the last run after a space, tab, parenthesis or quote. For "(see fig." the
        // tail is "fig", which matches. For "U.S." the tail is "U.S", which does not.
        int split = core.LastIndexOfAny([' ', '\t', '(', '"', '\'']);
        string tail = split >= 0 ? core[(split + 1)..] : core;
        // The tail is 1–4 characters long and either a listed abbreviation or a single letter,
        // such as an initial.
        return tail.Length is >= 1 and <= 4
            && (Abbreviations.Contains(tail) || (tail.Length == 1 && char.IsLetter(tail[0])));
    }

    static string TrimSentence(string sentence)
    {
        string text = Regex.Replace(sentence.Trim(), @"\s+", " ");
        // Text over 320 characters keeps its first 317, with trailing spaces trimmed, plus an
        // ellipsis.
        return text.Length <= 320 ? text : text[..317].TrimEnd() + "…";
    }

    static string TrimTranslation(string translation)
    {
        string text = Regex.Replace(translation.Trim(), @"\s+", " ");
        // Translations use a tighter limit: over 260 characters keeps 257 plus an ellipsis.
        return text.Length <= 260 ? text : text[..257].TrimEnd() + "…";
    }

    /// <summary>
    /// Splits a tag string into at most ten distinct tags of up to 30 characters each.
    /// </summary>
    public static IReadOnlyList<string> ParseTags(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        // Separators are ASCII and full-width commas, the enumeration comma, semicolons and
        // whitespace. Truncation happens before Distinct, so tags sharing their first 30
        // characters collapse into one, and the first ten in order are kept.
        return Regex.Split(raw.Trim(), @"[,，、;；\s]+")
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .Select(t => t.Length > 30 ? t[..30] : t)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToArray();
    }
}
