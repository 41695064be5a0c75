/*
 * Turns dictionary markup into plain example text and splits it into word and non-word pieces for
 * lookup. CleanMarkup strips tags and emphasis markers. Tokenize runs the Latin-letter word
 * pattern over text and gives each word a key from NormalizeLookup. ResolveLookupWord checks such
 * a key against an existence test supplied by the caller. HighlightedWords and HighlightedPhrases
 * pass the inner text of span elements through the same cleaning.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MemoLex.Core;

public sealed record SentencePart(string Text, string? LookupWord)
{
    public bool IsWord => LookupWord is not null;
}

public static class ExampleText
{
    // 限制在拉丁字母，防止中日文/表情等编码单位被错误地当作英文查询键。
    private static readonly Regex WordPattern = new(@"[A-Za-zÀ-ÖØ-öø-ÿĀ-ž]+(?:['’][A-Za-zÀ-ÖØ-öø-ÿĀ-ž]+)*",
        RegexOptions.Compiled);

    public static string CleanMarkup(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Line breaks become newlines before the other tags are removed, so a <br> is not simply
        // deleted.
        text = Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</?[A-Za-z][^>]*>", "");
        // Decoding happens after tag removal, so encoded "&lt;b&gt;" stays as visible text instead
        // of being stripped as a tag.
        text = WebUtility.HtmlDecode(text).Replace("***", "").Replace("**", "");
        // Numbered placeholders such as "|2|" become a blank of four underscores.
        text = Regex.Replace(text, @"\|\d+\|", "____");
        // Trailing "//" separators and the whitespace around them are dropped, so "text // //"
        // becomes "text".
        text = Regex.Replace(text, @"(?:\s*//)+\s*$", "");
        return text.Replace("\r\n", "\n").Trim();
    }

    public static IReadOnlyList<SentencePart> Tokenize(string text)
    {
        var parts = new List<SentencePart>();
        var offset = 0;
        foreach (Match match in WordPattern.Matches(text))
        {
            // Gaps between words, and any text after the last word, become parts without a lookup
            // word, so joining every Text gives back the input exactly.
            if (match.Index > offset) parts.Add(new SentencePart(text[offset..match.Index], null));
            parts.Add(new SentencePart(match.Value, NormalizeLookup(match.Value)));
            offset = match.Index + match.Length;
        }
        if (offset < text.Length) parts.Add(new SentencePart(text[offset..], null));
        return parts;
    }

    public static string NormalizeLookup(string word)
    {
        var output = new StringBuilder();
        // Decomposing the text and then dropping non-spacing marks strips accents, so "café"
        // becomes "cafe". Curly apostrophes become straight ones first.
        foreach (var character in word.Replace('’', '\'').Normalize(NormalizationForm.FormD))
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category != UnicodeCategory.NonSpacingMark) output.Append(character);
        }
        return output.ToString().Normalize(NormalizationForm.FormC);
    }

    public static string ResolveLookupWord(string word, Func<string, bool> exists)
    {
        word = NormalizeLookup(word);
        if (exists(word)) return word;
        // Only a trailing possessive is tried as a fallback, so "teacher's" resolves to "teacher"
        // when only the base exists. Otherwise the normalized input is returned even if it is
        // unknown.
        if (word.EndsWith("'s", StringComparison.OrdinalIgnoreCase)
            && word.Length > 2 && exists(word[..^2])) return word[..^2];
        return word;
    }

    public static IReadOnlySet<string> HighlightedWords(string markup)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The lazy, Singleline match takes each span's inner text across lines up to the first
        // closing tag, so a nested span is cut at the inner close.
        foreach (Match span in Regex.Matches(markup, @"<span\b[^>]*>(.*?)</span>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            foreach (var part in Tokenize(CleanMarkup(span.Groups[1].Value)))
                if (part.LookupWord is not null) result.Add(part.LookupWord);
        }
        return result;
    }

    /// <summary>
    /// Keeps each span's whole cleaned text as one phrase and drops empty ones.
    /// </summary>
    public static IReadOnlySet<string> HighlightedPhrases(string markup) =>
        Regex.Matches(markup, @"<span\b[^>]*>(.*?)</span>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(match => CleanMarkup(match.Groups[1].Value))
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
