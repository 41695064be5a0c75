/*
 * Finds words in accessible text and picks the recognized image word under the pointer: words are
 * filtered for reliability, matched by exact box first and by a margin-widened box only when no
 * exact box hits, and any tie yields no word.
 */
using System.Text.RegularExpressions;

namespace MemoLex.Core;

static partial class HoverWords
{
    /// <summary>
    /// Matches Latin words joined by apostrophes or hyphens, or runs of CJK characters in
    /// U+3400–U+9FFF; Start and Length index into the input text.
    /// </summary>
    internal static IReadOnlyList<AccessibleSpan> AccessibleSpans(string text) =>
        Regex.Matches(
                text,
                @"[A-Za-zÀ-ÖØ-öø-ÿ]+(?:['’\-][A-Za-zÀ-ÖØ-öø-ÿ]+)*|[\u3400-\u9fff]+")
            .Select(match => new AccessibleSpan(
                match.Index,
                match.Length,
                // Normalize accepts Latin words only, so a Chinese run keeps its own text.
                Normalize(match.Value) ?? match.Value,
                match.Value.Any(c =>
                    c is >= '\u3400' and <= '\u9fff')))
            .ToArray();

    internal static HoverWord? AtPointer(
        IEnumerable<HoverWord> words,
        ScreenPoint point)
    {
        var reliable = words
            .Where(word => IsReliableImageWord(
                word.Word,
                word.Confidence,
                word.Bounds))
            .ToArray();
        var exact = reliable.Where(word => word.Bounds.Contains(point)).ToArray();
        if (exact.Length == 1)
            return WithPointerMargin(exact[0]);
        // Overlapping exact hits are ambiguous, so none is chosen.
        if (exact.Length > 1)
            return null;

        var nearby = reliable.Where(word =>
            WithPointerMargin(word).Bounds.Contains(point)).ToArray();
        return nearby.Length == 1 ? WithPointerMargin(nearby[0]) : null;
    }

    private static HoverWord WithPointerMargin(HoverWord word)
    {
        // Both margins scale with height: a box 10 tall gets 1.5 on each side and 3.5 above and
        // below.
        var horizontalMargin = Math.Clamp(
            word.Bounds.Height * 0.15,
            1,
            2);
        var verticalMargin = Math.Clamp(
            word.Bounds.Height * 0.35,
            2.5,
            4);
        return word with
        {
            Bounds = new ScreenBox(
                word.Bounds.X - horizontalMargin,
                word.Bounds.Y - verticalMargin,
                word.Bounds.Width + 2 * horizontalMargin,
                word.Bounds.Height + 2 * verticalMargin)
        };
    }

    internal static string? Normalize(string text)
    {
        // Strips whitespace, then quotes and punctuation at both ends, before the whole-string
        // match; text over 48 characters is rejected, and a curly apostrophe becomes straight.
        text = text.Trim().Trim(
            '"', '“', '”', '‘', '’',
            '.', ',', ';', ':', '!', '?', '(', ')', '[', ']');
        if (text.Length > 48 || !Word().IsMatch(text))
            return null;
        return text
            .Replace('’', '\'');
    }

    internal static bool IsReliableImageWord(
        string word,
        float confidence,
        ScreenBox bounds)
    {
        var letters = word.Count(char.IsLetter);
        var commonShortWord = word.ToLowerInvariant() is
            "to" or "of" or "on" or "or" or "ox" or "in" or "is"
            or "it" or "if" or "at" or "as" or "an" or "am" or "be"
            or "by" or "we" or "he" or "no" or "so" or "do" or "up"
            or "us" or "my" or "me" or "go";
        // Two-letter words need 96 confidence and must be in the list; others need 82 and three
        // letters, plus only ASCII letters, apostrophes or hyphens, two distinct letters, and
        // width at most 0.95 of height per letter, so "cat" 10 tall passes at width 24 but not at
        // 30.
        return confidence >= (letters == 2 ? 96 : 82) &&
               (letters >= 3 || (letters == 2 && commonShortWord)) &&
               word.All(c => char.IsAsciiLetter(c) ||
                             c is '\'' or '-') &&
               word.Where(char.IsLetter).Select(char.ToLowerInvariant)
                   .Distinct().Take(2).Count() > 1 &&
               bounds.Width > 0 && bounds.Height > 0 &&
               bounds.Width / bounds.Height <= letters * .95;
    }

    [GeneratedRegex(
        @"\A[A-Za-zÀ-ÖØ-öø-ÿ]+(?:['’\-][A-Za-zÀ-ÖØ-öø-ÿ]+)*\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex Word();

    internal sealed record AccessibleSpan(
        int Start,
        int Length,
        string Word,
        bool IsChinese);
}
