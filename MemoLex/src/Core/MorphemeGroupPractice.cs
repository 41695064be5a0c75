/*
 * Builds small practice groups of words that share a root or affix, and shortens dictionary
 * meanings into brief hints. Build asks MnemonicStore for members with the limit clamped to 2–8,
 * and gives up when fewer than two come back. BuildPromptMeaning cleans the raw meaning through
 * CleanForPrompt, then tries the fallback explanation, and finally the trimmed raw text.
 */
using System.Text.RegularExpressions;

namespace MemoLex.Core;

public sealed record MorphemeSegment(string Form, string Meaning, bool IsTargetRoot, string? Role);

public sealed record MorphemePracticeMember(
    string Word,
    string Meaning,
    string PromptMeaning,
    string Explanation,
    IReadOnlyList<MorphemeSegment> Segments,
    bool IsUserWord);

public sealed record MorphemePracticeGroup(
    string RootForm,
    string RootMeaning,
    IReadOnlyList<MorphemePracticeMember> Members);

public static partial class MorphemeGroupPractice {
    /// <summary>
    /// Matches part-of-speech tags such as "adj." plus any following spaces; the leading \b stops a
    /// tag from matching in the middle of a longer word.
    /// </summary>
    [GeneratedRegex(@"\b(?:n|v|vt|vi|adj|adv|prep|conj|pron|num|art|interj|abbr)\.\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PosTagPattern();

    /// <summary>
    /// Finds runs of two or more ASCII letters, so the practised word can be removed from a hint.
    /// </summary>
    [GeneratedRegex(@"[a-zA-Z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex LatinWordPattern();

    public static MorphemePracticeGroup Build(
        MnemonicStore store, string rootForm, string rootMeaning, string currentWord,
        Func<string, string> lookupMeaning,
        IReadOnlySet<string> priorityWords = null,
        int maxMembers = 6) {
        IReadOnlyList<MorphemePracticeMember> members = store.FindMorphemePracticeMembers(
            rootForm, rootMeaning, currentWord, lookupMeaning, priorityWords, Math.Clamp(maxMembers, 2, 8));
        // Fewer than two members cannot form a group, and callers receive null in that case.
        if (members.Count < 2) return null;
        return new MorphemePracticeGroup(rootForm.Trim(), rootMeaning.Trim(), members);
    }

    /// <summary>
    /// 语素练习只是支架，不能暴露完整释义。这里把长释义缩成极短的提示，
    /// 去掉词性标签和单词本身。
    /// </summary>
    public static string BuildPromptMeaning(string rawMeaning, string fallbackExplanation, string word) {
        string promptMeaning = CleanForPrompt(rawMeaning, word);
        if (promptMeaning.Length >= 2) return promptMeaning;
        string fallback = CleanForPrompt(fallbackExplanation, word);
        // For example, "adj. 明亮的" cleans to "明亮的" and is returned. If cleaning leaves fewer than
        // two characters, the fallback explanation is tried next, and then the raw text.
        return fallback.Length >= 2 ? fallback : rawMeaning?.Trim() ?? "";
    }

    private static string CleanForPrompt(string text, string word) {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // CRLF and lone CR become LF, and only the first non-empty trimmed line is kept.
        string firstLine = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "";
        firstLine = PosTagPattern().Replace(firstLine, "").Trim();
        // The comparison ignores case. For example, with word "bright", the line "Bright 明亮的"
        // becomes "明亮的", while other Latin words are kept.
        firstLine = LatinWordPattern().Replace(firstLine, match =>
            match.Value.Equals(word, StringComparison.OrdinalIgnoreCase) ? "" : match.Value).Trim();
        // Removing the word can leave empty brackets such as "（）". These are dropped, and stray
        // separators are trimmed from both ends.
        firstLine = Regex.Replace(firstLine, @"[（(]\s*[)）]", "").Trim('；', ';', '，', ',', '、', ' ');
        string[] parts = firstLine.Split(new[] { '；', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string shortMeaning = string.Join("；", parts.Take(2));
        // For example, "明亮的；聪明的；鲜艳的" keeps "明亮的；聪明的". Text over 34 characters is cut at 34,
        // trailing commas and spaces are trimmed, and "…" is added.
        return shortMeaning.Length <= 34 ? shortMeaning : shortMeaning[..34].TrimEnd('，', '、', ' ') + "…";
    }
}
