/*
 * Extracts word-formation formulas of the form `part(meaning) + part(meaning) → explanation` from
 * mnemonic text. Analyze checks the note type, splits the text into trimmed lines, and passes each
 * line to TryParseLine until three breakdowns are collected. Lines that do not parse, and
 * sentences cut off before or after a formula, are collected as the remaining text. TryParseLine
 * finds the first top-level arrow or equals sign, splits the left side on plus signs, and matches
 * each part against the generated regexes. It then builds parts with roles, example words from an
 * optional caller callback, and focus texts. ResolveResultWord decides which word the concatenated
 * forms spell.
 */
using System.Text.RegularExpressions;

namespace MemoLex.Core;

/// <summary>
/// Explanation holds the text after the formula boundary. Word is null when a non-primary formula
/// cannot be tied to a spelling.
/// </summary>
public sealed record MnemonicBreakdown(
    IReadOnlyList<MnemonicPart> Parts,
    string Explanation,
    string? Word);

/// <summary>
/// RemainingText is the input minus the parsed formulas, joined with "\n". When nothing parsed, it
/// is the original text untouched.
/// </summary>
public sealed record MnemonicAnalysis(
    IReadOnlyList<MnemonicBreakdown> Breakdowns,
    string RemainingText);

public static partial class MnemonicParts
{
    /// <summary>
    /// Anchored match of one plus-separated part. Its form may carry hyphens and a bracketed
    /// `(x→y)` or `(x)` group. Its meaning sits in half-width or full-width brackets, or follows
    /// whitespace or a colon and starts with a CJK ideograph. A meaning never spans 。！？ or a line
    /// break.
    /// </summary>
    [GeneratedRegex(
        @"^(?<form>-?(?:[a-z]+(?:\([a-z]+(?:→[a-z]+)?\))?|\([a-z]+(?:→[a-z]+)?\)[a-z])[a-z]*-?)" +
        @"(?:\s*(?:（(?<meaning>[^。！？\r\n]+)）|\((?<meaning>[^。！？\r\n]+)\))" +
        @"|(?:\s+|\s*[：:]\s*)(?<meaning>[\p{IsCJKUnifiedIdeographs}][^。！？\r\n]*))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LabeledPart();

    // Allows an optional bracketed `(x→y)` transition inside a part.
    [GeneratedRegex(@"^-?(?:[a-z]+(?:\([a-z]+(?:→[a-z]+)?\))?|\([a-z]+(?:→[a-z]+)?\)[a-z])[a-z]*-?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnlabeledPart();

    /// <summary>
    /// Lowercases the form and strips every bracketed group, so "Spect(o)" becomes "spect". If
    /// stripping leaves nothing, as with "(o)", it returns the lowercased form instead.
    /// </summary>
    public static string NormalizeFormKey(string form) =>
        (form.Trim().ToLowerInvariant() is var normalized &&
         Regex.Replace(normalized, @"\([^)]*\)", "") is var stripped &&
         stripped.Length > 0) ? stripped : normalized;

    /// <summary>
    /// The hyphen placement alone picks the label: a trailing-only hyphen, a leading-only hyphen,
    /// both, or neither.
    /// </summary>
    public static string ClassifyRole(string form, int index, int totalCount)
    {
        var f = form.Trim();
        if (f.EndsWith('-') && !f.StartsWith('-')) return "前缀";
        if (f.StartsWith('-') && !f.EndsWith('-')) return "后缀";
        if (f.StartsWith('-') && f.EndsWith('-')) return "词缀";
        return "词根";
    }

    public static string BuildFocusExplanation(
        string form,
        string meaning,
        string role,
        IReadOnlyList<string> examples)
    {
        // Trailing full stops and semicolons are removed so the sentence can add its own ending
        // punctuation.
        var cleaned = meaning.Trim().TrimEnd('。', '；', ';');
        var explanation = $"{role} {form} 表示「{cleaned}」";
        // A null or empty example list yields just the role, form and quoted meaning, ended with
        // "。".
        if (examples is not null && examples.Count > 0)
        {
            return explanation + "，常见于 " + string.Join("、", examples) + "。";
        }
        return explanation + "。";
    }

    // Convenience wrapper returning only the breakdowns.
    public static IReadOnlyList<MnemonicBreakdown> Parse(
        string word,
        string type,
        string text,
        Func<string, string, string, IReadOnlyList<string>>? findExamples = null) =>
        Analyze(word, type, text, findExamples).Breakdowns;

    // Analyze: parse up to three affix formula lines; any text around them and all other lines
    // are kept as the remaining text. Without any formula the original text is returned unchanged.
    public static MnemonicAnalysis Analyze(
        string word,
        string type,
        string text,
        Func<string, string, string, IReadOnlyList<string>>? findExamples = null)
    {
        // Other note types are returned as-is with no breakdowns.
        if (MnemonicTypes.Normalize(type) is not ("词根词缀" or "派生"))
        {
            return new MnemonicAnalysis(Array.Empty<MnemonicBreakdown>(), text);
        }

        // Blank lines are dropped and entries trimmed, so the remaining text loses them even when
        // a formula parses.
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = new List<MnemonicBreakdown>();
        var rawRemaining = new List<string>();
        var parsedAnyFormula = false;

        foreach (var line in lines)
        {
            // The first formula that parses is treated as primary. After three breakdowns, any
            // further formula lines are kept verbatim as remaining text.
            if (result.Count < 3 && TryParseLine(word, line, result.Count == 0, findExamples, out var breakdown, out var extraBefore, out var extraAfter))
            {
                parsedAnyFormula = true;
                // Text before the formula is added first and the trailing note last, so reading
                // order is preserved.
                if (!string.IsNullOrWhiteSpace(extraBefore)) rawRemaining.Add(extraBefore);
                result.Add(breakdown);
                if (!string.IsNullOrWhiteSpace(extraAfter)) rawRemaining.Add(extraAfter);
            }
            else
            {
                rawRemaining.Add(line);
            }
        }

        // With no formula found, the original text is returned, not the trimmed and rejoined
        // lines.
        return parsedAnyFormula
            ? new MnemonicAnalysis(result, string.Join("\n", rawRemaining))
            : new MnemonicAnalysis(Array.Empty<MnemonicBreakdown>(), text);
    }

    private static bool TryParseLine(
        string word,
        string line,
        bool isPrimary,
        Func<string, string, string, IReadOnlyList<string>>? findExamples,
        out MnemonicBreakdown breakdown,
        out string? extraBefore,
        out string? extraAfter)
    {
        // The out parameter must be assigned on every return path; callers only read it when the
        // method returns true.
        breakdown = null!;
        extraBefore = null;
        extraAfter = null;

        var current = line;
        var arrowIndex = FindFormulaBoundary(current);
        if (arrowIndex < 0) return false;

        // Strip a leading description sentence that precedes the formula on the same line.
        var sentenceStop = LastTopLevelSentenceStop(current, arrowIndex);
        if (sentenceStop >= 0)
        {
            extraBefore = current[..(sentenceStop + 1)].Trim();
            current = current[(sentenceStop + 1)..].Trim();
            // The boundary index is recomputed because slicing shifted every position.
            arrowIndex = FindFormulaBoundary(current);
            if (arrowIndex < 0) return false;
        }

        var left = current[..arrowIndex];

        var rawParts = left.Split(['+', '＋'], StringSplitOptions.TrimEntries);
        // Fewer than two or more than eight parts is not treated as a formula. Empty entries from
        // "a++b" stay and later fail the part regexes.
        if (rawParts.Length is < 2 or > 8) return false;

        var extracted = new List<(string Form, string Meaning)>(rawParts.Length);
        foreach (var part in rawParts)
        {
            var match = LabeledPart().Match(part);
            if (match.Success)
            {
                var m = match.Groups["meaning"].Value.Trim();
                // A labeled match whose meaning has unbalanced brackets falls through and must
                // pass as an unlabeled form instead.
                if (m.Length > 0 && HasBalancedParens(m))
                {
                    extracted.Add((match.Groups["form"].Value, m));
                    continue;
                }
            }

            if (!UnlabeledPart().IsMatch(part)) return false;
            extracted.Add((part, ""));
        }

        // At least two parts must carry a meaning, which keeps plain sums such as "a + b = c" from
        // counting.
        if (extracted.Count(part => part.Meaning.Length > 0) < 2) return false;

        var explanation = current[(arrowIndex + 1)..].Trim();
        if (explanation.Length == 0) return false;

        var tailStop = FirstTopLevelSentenceStop(explanation);
        // A 。 at the very end does not split anything. Otherwise the tail is moved to extraAfter
        // only if it looks like a caption.
        if (tailStop >= 0 && tailStop < explanation.Length - 1)
        {
            var tail = explanation[(tailStop + 1)..].Trim();
            if (LooksLikeTrailingNote(tail))
            {
                extraAfter = tail;
                explanation = explanation[..(tailStop + 1)].Trim();
            }
        }

        var parts = new List<MnemonicPart>(extracted.Count);
        for (var index = 0; index < extracted.Count; index++)
        {
            var (form, meaning) = extracted[index];
            var role = ClassifyRole(form, index, extracted.Count);
            // The callback receives (form, meaning, entry word) and is called only for labeled
            // parts.
            var examples = meaning.Length > 0 && findExamples is not null
                ? findExamples(form, meaning, word)
                : Array.Empty<string>();
            // Unlabeled parts get no focus text, so their Focus stays null.
            var focus = meaning.Length > 0 ? BuildFocusExplanation(form, meaning, role, examples) : null;
            parts.Add(new MnemonicPart(form, meaning, role, examples, focus));
        }

        var resultWord = ResolveResultWord(word, parts, isPrimary);
        breakdown = new MnemonicBreakdown(parts, explanation, resultWord);
        return true;
    }

    /// <summary>
    /// Returns the earliest '→', '=' or '＝' outside brackets. An arrow inside "(t→s)" is skipped
    /// and the search resumes just after it.
    /// </summary>
    private static int FindFormulaBoundary(string text)
    {
        int searchStart = 0;
        while (searchStart < text.Length)
        {
            var arrowIndex = text.IndexOf('→', searchStart);
            var equalsIndex = text.IndexOfAny(['=', '＝'], searchStart);
            int sep;
            if (arrowIndex < 0) sep = equalsIndex;
            else if (equalsIndex < 0) sep = arrowIndex;
            else sep = Math.Min(arrowIndex, equalsIndex);
            if (sep < 0) return -1;
            if (!IsInsideParentheses(text, sep)) return sep;
            searchStart = sep + 1;
        }
        return -1;
    }

    /// <summary>
    /// Returns the last 。 or ； at bracket depth zero before endExclusive, or -1. Half-width and
    /// full-width brackets count toward the same depth.
    /// </summary>
    private static int LastTopLevelSentenceStop(string text, int endExclusive)
    {
        var depth = 0;
        var stop = -1;
        for (var index = 0; index < endExclusive; index++)
        {
            var ch = text[index];
            if (ch is '(' or '（') depth++;
            else if (ch is ')' or '）')
            {
                if (depth > 0) depth--;
            }
            else if (depth == 0 && ch is '。' or '；')
            {
                stop = index;
            }
        }
        return stop;
    }

    /// <summary>
    /// Unlike the leading scan, only 。 counts here, and the first one is returned.
    /// </summary>
    private static int FirstTopLevelSentenceStop(string text)
    {
        var depth = 0;
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch is '(' or '（') depth++;
            else if (ch is ')' or '）')
            {
                if (depth > 0) depth--;
            }
            else if (depth == 0 && ch == '。')
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// A closer with no open bracket fails at once. Bracket widths are not paired, so "（x)" counts
    /// as balanced.
    /// </summary>
    private static bool HasBalancedParens(string text)
    {
        var depth = 0;
        foreach (var ch in text)
        {
            if (ch is '(' or '（') depth++;
            else if (ch is ')' or '）')
            {
                if (depth == 0) return false;
                depth--;
            }
        }
        return depth == 0;
    }

    // A note following a formula should start like a caption or citation:
    // a word followed by a bracket or a colon. Do not drop arbitrary text
    // after the formula merely because it contains a sentence boundary.
    private static bool LooksLikeTrailingNote(string tail) =>
        Regex.IsMatch(tail, @"^[a-zA-Z-]{2,}\s*(?:（|\(|[：:])");

    /// <summary>
    /// Unmatched closers are ignored rather than driving the depth negative.
    /// </summary>
    private static bool IsInsideParentheses(string text, int index)
    {
        var depth = 0;
        for (var i = 0; i < index; i++)
        {
            var ch = text[i];
            if (ch is '(' or '（') depth++;
            else if (ch is ')' or '）')
            {
                if (depth > 0) depth--;
            }
        }

        return depth > 0;
    }

    private static string? ResolveResultWord(string entryWord, IReadOnlyList<MnemonicPart> parts, bool isPrimary)
    {
        // A blank entry word yields no word for any formula.
        if (string.IsNullOrWhiteSpace(entryWord)) return null;

        // Two candidate spellings are tried. For "spect(o)" they are "specto" with the bracket
        // contents kept and "spect" with them dropped.
        var combined = string.Concat(parts.Select(p => ApplyParen(p.Form, true)));
        var combinedWithoutExtras = string.Concat(parts.Select(p => ApplyParen(p.Form, false)));
        if (MatchesWord(entryWord, combined) || MatchesWord(entryWord, combinedWithoutExtras))
        {
            return entryWord;
        }

        // Covers a silent e dropped before a vowel, such as "cure" + "able" matching "curable".
        var noSilentE = CombineWithSilentEDrop(parts);
        if (MatchesWord(entryWord, noSilentE))
        {
            return entryWord;
        }

        // Keep the primary word alone if its spelling is close to the concatenation
        if (isPrimary && entryWord.Length >= 4 && EditDistance(entryWord.ToLowerInvariant(), combinedWithoutExtras.ToLowerInvariant()) <= 2)
        {
            return entryWord;
        }

        // For related words, keep the concatenation when the entry word contains it
        if (!isPrimary && combinedWithoutExtras.Length >= 3 &&
            combinedWithoutExtras.All(char.IsAsciiLetter) &&
            entryWord.Contains(combinedWithoutExtras, StringComparison.OrdinalIgnoreCase))
        {
            return combinedWithoutExtras.ToLowerInvariant();
        }

        // A primary line still reports the entry word; a related line reports none.
        return isPrimary ? entryWord : null;
    }

    // Apply `(x→y)` transitions: keep the post-form, drop the bare pre-form.
    // Plain `(text)` is kept without brackets or stripped wholesale.
    private static string ApplyParen(string form, bool keepParen) =>
        form.Replace("-", "") is var f && f.Contains('→')
            ? Regex.Replace(f, @"\([a-z]+→([a-z]+)\)", "$1", RegexOptions.IgnoreCase)
            : keepParen ? f.Replace("(", "").Replace(")", "") : Regex.Replace(f, @"\([^)]*\)", "");

    private static string CombineWithSilentEDrop(IReadOnlyList<MnemonicPart> parts)
    {
        var combined = "";
        foreach (var part in parts)
        {
            var form = ApplyParen(part.Form, false);
            // The e is dropped only when the next part starts with a vowel or y, compared
            // case-insensitively.
            if (combined.EndsWith('e') && form.Length > 0 && "aeiouy".Contains(char.ToLowerInvariant(form[0])))
            {
                combined = combined[..^1];
            }

            combined += form;
        }

        return combined;
    }

    private static bool MatchesWord(string expected, string candidate) =>
        candidate.Equals(expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Two-row Levenshtein distance. Lengths differing by more than two return 3 early, since the
    /// distance is at least the length gap and callers only test for ≤ 2.
    /// </summary>
    private static int EditDistance(string left, string right)
    {
        if (Math.Abs(left.Length - right.Length) > 2) return 3;
        var prev = new int[right.Length + 1];
        var curr = new int[right.Length + 1];
        for (var i = 0; i <= right.Length; i++) prev[i] = i;
        for (var i = 1; i <= left.Length; i++)
        {
            curr[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, curr) = (curr, prev);
        }
        return prev[right.Length];
    }
}
