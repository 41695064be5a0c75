/*
 * Sorts copied clipboard text into a lookup kind: Ignore, Word, Chinese, or Paragraph with a
 * translation direction. The checks run in a fixed order: rejection filters first, then CJK and
 * Latin letter counts, then word mode, then short Chinese, and finally the paragraph fallback.
 */
using System.Text.RegularExpressions;

namespace MemoLex.Core;

/// <summary>
/// v2.4.0: 双击 Ctrl+C 触发"当前文本立即查词"的判定层（纯逻辑，无 WPF/系统依赖）。
/// </summary>
public static class ClipboardLookup
{
    /// <param name="raw">系统剪贴板原始文本。</param>
    /// <param name="dictionaryContains">词库 exact 命中检测。</param>
    /// <returns>分类结果。Ignore 时 caller 应放弃本次查询（空文本 / 过长 / 控制字符 / 链接或路径 / 长编码串等）。</returns>
    public static ClipboardLookupRequest Classify(string raw, Func<string, bool> dictionaryContains)
    {
        var text = (raw ?? "").Trim();
        // The text is trimmed before these checks. It is rejected if it is empty, longer than 5000
        // chars, or has control chars other than CR, LF or tab. It is also rejected if it starts
        // with http(s)://, file: or a drive path like C:\, or if it is one run of 32 or more
        // base64-like chars.
        if (System.Linq.Enumerable.Count(text) == 0 || System.Linq.Enumerable.Count(text) > 5000
            || System.Linq.Enumerable.Any(text, c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')
            || Regex.IsMatch(text, @"^(?:https?://|file:|[A-Za-z]:\\)", RegexOptions.IgnoreCase)
            || Regex.IsMatch(text, @"^[a-zA-Z0-9_+/=\-]{32,}$"))
            return new ClipboardLookupRequest(ClipboardLookupKind.Ignore, text);

        var cjk = System.Linq.Enumerable.Count(text, c => c >= '\u3400' && c <= '鿿');
        // In the final direction test, latin / 2 is integer division. For "hello 世界", cjk=2 and
        // latin=5, so the test is 2 > 2, which is false, giving "en|zh-CN".
        var latin = System.Linq.Enumerable.Count(text, c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));
        if (cjk + latin == 0)
            return new ClipboardLookupRequest(ClipboardLookupKind.Ignore, text);

        // 裸英文单词（字母/撇号/连字符），或单行短文本且词库 exact 命中 → 走词模式。
        if (Regex.IsMatch(text, @"^[a-zA-Z][a-zA-Z’'\-]*$") && System.Linq.Enumerable.Count(text) <= 100
            || (System.Linq.Enumerable.Count(text) <= 100 && !text.Contains('\n') && dictionaryContains(text)))
            return new ClipboardLookupRequest(ClipboardLookupKind.Word, text);

        // 短纯中文（≤12 字，仅汉字与空白）→ 中文查词。
        if (cjk > 0 && System.Linq.Enumerable.Count(text) <= 12
            && System.Linq.Enumerable.All(text, c => (c >= '\u3400' && c <= '鿿') || char.IsWhiteSpace(c)))
            return new ClipboardLookupRequest(ClipboardLookupKind.Chinese, text);

        // 汉字数多于拉丁字母数的一半 → 中译英；否则英译中。
        return new ClipboardLookupRequest(ClipboardLookupKind.Paragraph, text, cjk > latin / 2 ? "zh-CN|en" : "en|zh-CN");
    }
}

/// <summary>
/// Only Paragraph sets Direction; every other kind keeps the default.
/// </summary>
public sealed record ClipboardLookupRequest(ClipboardLookupKind Kind, string Text, string Direction = "en|zh-CN");
