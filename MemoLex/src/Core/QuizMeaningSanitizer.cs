/*
 * Cleans dictionary meaning text for a vocabulary quiz so the target word and its forms do not
 * show up in the prompt. Sanitize is the only public entry point. It builds a case-insensitive set
 * of related forms from the target and an optional exchange string, and it stems the target. Then,
 * for each line, it strips a leading part-of-speech tag, runs StripBracketedLeaks over bracketed
 * groups, filters each semicolon segment with the inline regexes and a per-token IsLeakingWord
 * check, and reattaches the tag. IsLeakingWord builds on ExtractStem and CommonPrefix, and both it
 * and StripBracketedLeaks consult the SafeAbbreviations whitelist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MemoLex.Core;

/// <summary>
/// 词库释义清洗器：生词本 / 智能考核统一入口。
/// 去除词性前缀，并剔除旧数据中泄漏的目标词、变形 / 派生词、引用词以及残留的变形语法说明等。
/// </summary>
public static partial class QuizMeaningSanitizer
{
    /// <summary>
    /// 匹配圆括号 / 方括号 / 全角方括号 内部 内容（不跨嵌套）。
    /// 包括半角 ( ) [ ]、Unicode 的（ ） 【 】 等统一处理。
    /// </summary>
    [GeneratedRegex(@"[（(\[【][^（）()\[\]【】]*[）)\]】]", RegexOptions.CultureInvariant)]
    private static partial Regex BracketedPattern();

    /// <summary>
    /// 拉丁字母（含连字符、撇号）词元匹配。
    /// </summary>
    [GeneratedRegex(@"[A-Za-z][A-Za-z'\-]*", RegexOptions.CultureInvariant)]
    private static partial Regex LatinTokenPattern();

    /// <summary>
    /// 批注式语法说明关键词：用于识别括号内的变形 / 引用 / 词根等语法批注。
    /// </summary>
    [GeneratedRegex(
        @"(?:分词|过去式|过去时|复数|比较级|最高级|单数|三单|变形|变体|派生|原形|原型|形式|等于|相当于|亦作|简称|缩写|词根|词缀|词尾|同[A-Za-z\s]|见[A-Za-z\s]|[=＝])",
        RegexOptions.CultureInvariant)]
    private static partial Regex GrammarNoteKeywordPattern();

    /// <summary>
    /// 参见 / 等于 / 相当于 / 亦作 / 同 / = 形式的内联引用词。
    /// </summary>
    [GeneratedRegex(
        @"(?:——\s*见|见|等于|相当于|亦作|同|[=＝])\s*[A-Za-z][A-Za-z'\-\s]*",
        RegexOptions.CultureInvariant)]
    private static partial Regex InlineReferencePattern();

    /// <summary>
    /// 行内语法提示：如 apples 25复数、has 26第三人称-s形式、ran ruhn 26过去式和过去分词、interrupted 26过去分词。
    /// 仅匹配「拉丁词 + 中文 + 语法名」的短语，避免误伤正常词汇。
    /// </summary>
    [GeneratedRegex(
        @"[A-Za-z][A-Za-z'\-]*\s*的?\s*(?:现在分词|过去分词|过去式(?:和|与)过去分词|过去式|过去时|名词复数|复数形式|复数|第三人称(?:单数|-[A-Za-z]+形式)|三单形式|比较级|最高级|变形|变体|派生词|原形|原型|(?:动词|名词|形容词|副词)?形式)(?:形式)?",
        RegexOptions.CultureInvariant)]
    private static partial Regex InlineInflectionPattern();

    /// <summary>
    /// 行首词性标签：如 "n. 苹果"、"vt. 修复"，以及 "a./ad." 等连写形式。
    /// </summary>
    [GeneratedRegex(
        @"^((?:adj|adv|prep|pron|conj|interj|int|n|v|vt|vi|aux|art|det|num|part|ptcp|contr|a|ad|s|abbr|pref|suf|comb|vbl|phr|un|na|pl|pp)" +
        @"\.(?:(?:\s*[/&,]\s*|\s+)(?:adj|adv|prep|pron|conj|interj|int|n|v|vt|vi|aux|art|det|num|part|ptcp|contr|a|ad|s|abbr|pref|suf|comb|vbl|phr|un|na|pl|pp)\.)*)\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingPosPattern();

    /// <summary>
    /// 检测括号内是否含汉字，判断括号是语法批注（无汉字）还是中文释义。
    /// </summary>
    [GeneratedRegex(@"[\u4E00-\u9FFF]", RegexOptions.CultureInvariant)]
    private static partial Regex ChineseCharPattern();

    /// <summary>
    /// 白名单允许的英文缩略词（大小写不敏感）。
    /// </summary>
    private static readonly HashSet<string> SafeAbbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        "n", "v", "vt", "vi", "adj", "adv", "prep", "conj", "pron", "num",
        "art", "int", "interj", "aux", "abbr", "pl", "pp", "sb", "sth",
        "etc", "vs", "cf", "eg", "ie", "uk", "us", "am", "br", "a", "ad", "na", "un", "phr"
    };

    /// <summary>
    /// Lightweight suffix list used to derive a stem from an English word.
    /// Only used for continuous-prefix comparison, never for random prefix deletion.
    /// </summary>
    private static readonly string[] CommonSuffixes =
    {
        "ational", "ization", "isation", "fulness", "ousness", "iveness", "ability",
        "ibility", "ically", "ations", "action", "ements", "ments", "tions", "sions",
        "ances", "ences", "ating", "izing", "ising", "ingly", "edly", "ness", "ment",
        "tion", "sion", "ance", "ence", "able", "ible", "less", "ious", "eous",
        "ical", "ally", "ship", "hood", "ward", "ing", "ied", "ies", "est", "ful",
        "ive", "ous", "ize", "ise", "ist", "ism", "ity", "ary", "ory", "ed", "er",
        "es", "ly", "al", "ic", "en", "s"
    };

    /// <summary>
    /// 清洗原始释义文本：
    /// 1. 去除行首词性标签（清洗后重新拼回）
    /// 2. 括号感知地剔除泄漏的目标词 / 派生词 / 变形 / 批注型语法注释
    /// 3. 按分号分段，清理行内 inflection-hint 与内联引用词
    /// 4. 逐个拉丁词元剔除泄漏词
    /// 5. 整理残留的括号、分隔符与空白
    /// </summary>
    /// <param name="rawMeaning">原始释义（来自词库 / 开放授权数据，可能含换行、词性标签、变形批注等）</param>
    /// <param name="targetWord">当前目标单词：用于防止带变形 / 派生词泄漏</param>
    /// <param name="exchange">Stardict 格式的变形索引（如 "d:leapt/p:leapt/i:leaping/3:leaps"），
    ///     可能为 null。在清洗时参与"派生词"识别；解析失败时会安静地跳过。</param>
    public static string Sanitize(string rawMeaning, string targetWord, string? exchange = null)
    {
        // Blank or whitespace-only input yields an empty string, never null.
        if (string.IsNullOrWhiteSpace(rawMeaning))
        {
            return string.Empty;
        }

        // A null target becomes empty. With no exchange either, relatedForms is empty and
        // targetStem is empty, so IsLeakingWord flags no token. Latin-only brackets and
        // grammar-note brackets are still removed.
        string cleanTarget = (targetWord ?? string.Empty).Trim().ToLowerInvariant();

        // 1. 构建「相关词形」白名单：当前词 + exchange 中的所有变形
        var relatedForms = CollectRelatedForms(cleanTarget, exchange);

        // 提取目标词干，用于识别派生词泄露
        string targetStem = ExtractStem(cleanTarget);

        // The two-character literal backslash-n is treated as a line break along with real CR/LF.
        // Empty lines are dropped and kept lines are trimmed.
        string[] lines = rawMeaning
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace("\\n", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var result = new List<string>(lines.Length);

        foreach (string line in lines)
        {
            // 去除行首词性标签
            Match posMatch = LeadingPosPattern().Match(line);
            // Group 1 holds only the tag chain, such as "vt./vi.". The full match also covers the
            // trailing whitespace, so the body slice below starts at the first meaning character.
            string posPrefix = posMatch.Success ? posMatch.Groups[1].Value.Trim() : string.Empty;

            string body = posMatch.Success ? line[posMatch.Length..] : line;

            // 在预处理阶段括号感知地剥离泄漏内容
            body = StripBracketedLeaks(body, cleanTarget, relatedForms, targetStem);

            // 按中文分号分段，逐分项清理后再重拼
            string[] segments = body.Split(new[] { '；', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var kept = new List<string>(segments.Length);

            foreach (string rawSeg in segments)
            {
                // Order matters: the inflection and reference patterns need the Latin word still
                // in place, so they run before per-token removal. If "apples" were removed first,
                // "apples 的复数" would leave "的复数" behind.
                string seg = rawSeg;

                // 先剥离行内语法提示与内联引用（如 apples 25复数、has 26第三人称-s形式、见 back）
                seg = InlineInflectionPattern().Replace(seg, string.Empty);
                // Removes the keyword together with every following Latin word and space, so "见
                // look after" goes whole. It only fires when a Latin letter follows, so Chinese
                // text such as "同时" survives.
                seg = InlineReferencePattern().Replace(seg, string.Empty);

                // 按拉丁字母词元逐个过滤：泄漏词整体替换为空，保留释义中的合法词
                seg = LatinTokenPattern().Replace(seg, m => IsLeakingWord(m.Value, cleanTarget, relatedForms, targetStem) ? string.Empty : m.Value);

                // 清理去除泄漏后多余的空括号 ()、[]、【】 等
                seg = Regex.Replace(seg, @"[（(\[【]\s*[，,、；;：:\s]*[）)\]】]", string.Empty);

                // 多余空白归一化 & 首尾分隔符修剪
                seg = Regex.Replace(seg, @"\s{2,}", " ");
                // Collapses a run of commas or enumeration marks into the first one, e.g. "苹果，，、梨"
                // becomes "苹果，梨".
                seg = Regex.Replace(seg, @"([，,、])\s*([，,、])+", "$1");
                seg = seg.Trim(' ', '\t', '，', ',', '、', '；', ';', '：', ':', '=', '＝', '-', '—');

                // A segment emptied by the removals above is dropped rather than leaving an empty
                // slot between semicolons.
                if (seg.Length > 0)
                {
                    kept.Add(seg);
                }
            }

            // Dropping the whole line also drops its tag, so no bare "n." line is emitted.
            if (kept.Count == 0)
            {
                continue; // 整行都是语法批注 / 拉丁符号，整体丢弃
            }

            // Both ASCII and full-width semicolons were split on, but surviving segments are
            // always rejoined with the full-width one.
            string joined = string.Join("；", kept);

            if (posPrefix.Length > 0)
            {
                // The tag is reattached with a single space, e.g. "v. 玩；比赛".
                result.Add($"{posPrefix} {joined}");
            }
            else
            {
                result.Add(joined);
            }
        }

        // Example: target "play", exchange "d:played/p:played/i:playing/3:plays", raw "v.
        // 玩；(plays) 比赛". The bracket "(plays)" is an exact related form with no Chinese, so it is
        // removed, and the result is "v. 玩；比赛".
        return string.Join("\n", result);
    }

    /// <summary>
    /// 括号感知的泄漏剥离。
    /// 遍历文本中的所有成对括号，根据括号内的内容类型决定去留：
    /// - 无拉丁词或仅含通用缩写 → 保留原文
    /// - 无泄漏词、无语法批注且含中文 → 保留原文
    /// - 含中文但有泄漏 / 批注 → 仅剔除泄漏或批注分段，保留括号
    /// - 其余（纯拉丁泄漏 / 批注内容）→ 整个括号移除
    /// </summary>
    private static string StripBracketedLeaks(
        string text,
        string cleanTarget,
        HashSet<string> relatedForms,
        string? targetStem)
    {
        // Each match is an innermost bracket pair with no bracket inside it. Opening and closing
        // characters may be of different kinds, and a rebuilt bracket reuses the original two
        // characters.
        return BracketedPattern().Replace(text, match =>
        {
            string fullBracket = match.Value;

            if (fullBracket.Length < 2)
            {
                return fullBracket;
            }

            char open = fullBracket[0];
            char close = fullBracket[^1];
            string inner = fullBracket[1..^1].Trim();

            // 完全非拉丁（KK 音标、纯数字等）→ 保留原文
            if (!LatinTokenPattern().IsMatch(inner))
            {
                return fullBracket;
            }

            // 收集括号内所有拉丁 token（排除通用词性缩写）
            bool hasLeak = false;
            bool hasNonAbbrevToken = false;

            // The scan stops at the first leaking token. hasNonAbbrevToken is set before that
            // check, so a leak always implies it.
            foreach (Match tokenMatch in LatinTokenPattern().Matches(inner))
            {
                if (SafeAbbreviations.Contains(tokenMatch.Value))
                {
                    continue;
                }

                hasNonAbbrevToken = true;
                if (IsLeakingWord(tokenMatch.Value, cleanTarget, relatedForms, targetStem))
                {
                    hasLeak = true;
                    break;
                }
            }

            // 括号内没有非缩写拉丁词 → 保留
            if (!hasNonAbbrevToken)
            {
                // Brackets holding only whitelisted abbreviations, such as "(sth)" or "(pl.)",
                // stay as written.
                return fullBracket;
            }

            // 检测括号内是否包含语法批注关键词
            bool hasGrammarNote = GrammarNoteKeywordPattern().IsMatch(inner);

            // 检测括号内是否包含中文字符
            bool hasChinese = ChineseCharPattern().IsMatch(inner);

            // 无泄漏拉丁词 + 无语法批注关键词 + 含中文 → 视为释义保留
            if (!hasLeak && !hasGrammarNote && hasChinese)
            {
                return fullBracket;
            }

            // 有中文时，剔除其中泄漏的拉丁词片段而非整体移除
            if (hasChinese)
            {
                // Inner text is split on ASCII and full-width commas and semicolons. Example:
                // target "leap", "（leapt 的过去式，跳）" becomes "（跳）".
                string[] parts = inner.Split(new[] { '，', ',', '；', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var kept = new List<string>();
                foreach (string p in parts)
                {
                    // 检查每个分段是否含拉丁 token
                    if (LatinTokenPattern().IsMatch(p))
                    {
                        // 在此分段内发现非缩写拉丁词
                        if (!p.Split(' ').All(SafeAbbreviations.Contains))
                        {
                            continue; // 泄漏 → 跳过
                        }
                    }

                    // 检查是否含语法批注关键词
                    if (GrammarNoteKeywordPattern().IsMatch(p))
                    {
                        continue; // 语法批注 → 跳过
                    }

                    kept.Add(p);
                }

                if (kept.Count > 0)
                {
                    // Surviving pieces are rejoined with the full-width comma, whatever the
                    // original separators were.
                    return $"{open}{string.Join("，", kept)}{close}";
                }
            }

            // Reached when the inner text has no Chinese, including harmless Latin-only text such
            // as "(informal)", or when every Chinese piece was dropped.
            return string.Empty; // 整体移除
        });
    }

    /// <summary>
    /// 构建「相关词形」白名单。包括：
    /// 1. 当前目标词（词组或连字符词还会按空格 / 连字符拆出长度 ≥ 2 的各段）
    /// 2. exchange 反解出的所有变形（如 d:played 3:plays p:played i:playing）
    /// </summary>
    private static HashSet<string> CollectRelatedForms(string cleanTarget, string? exchange)
    {
        // Case-insensitive comparison lets "Played" from exchange match a lowercased token. It
        // also collapses duplicates, as when both d: and p: give "played".
        var forms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (cleanTarget.Length > 0)
        {
            forms.Add(cleanTarget);

            // 拆分式目标词：" " / "-" 做为分隔符，逐段加入（仅长度 ≥ 2 才有意义）
            string[] parts = cleanTarget.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            // "take off" adds "take off", "take" and "off". One-letter pieces, such as the "a" in
            // "a-bomb", are skipped.
            foreach (string p in parts)
            {
                if (p.Length >= 2)
                {
                    forms.Add(p);
                }
            }
        }

        // 解析 exchange 字段（"d:played/p:played/i:playing/3:plays"）
        if (!string.IsNullOrWhiteSpace(exchange))
        {
            foreach (string pair in exchange.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int colon = pair.IndexOf(':');
                // A pair needs a non-empty key and a non-empty value, so ":x", "p:" and a pair
                // without a colon are all skipped.
                if (colon <= 0 || colon >= pair.Length - 1) continue;

                string key = pair[..colon];
                if (key == "1") continue; // 1: 表示原形回指，跳过

                string word = pair[(colon + 1)..].Trim();
                // Values shorter than 2 characters are ignored, matching IsLeakingWord's own
                // minimum length.
                if (word.Length >= 2)
                {
                    forms.Add(word);
                }
            }
        }

        return forms;
    }

    /// <summary>
    /// 判断一个拉丁 token 是否是「泄漏」内容。
    ///
    /// 泄漏判定规则（命中任一即视为泄漏，安全缩写与长度 &lt; 2 的词除外）：
    /// 1. 精确匹配「相关词形白名单」中的任意词；
    /// 2. 派生词：token 的词干与某个相关词形的词干相同（均 ≥ 3 字符）；
    /// 3. 前缀匹配：token 与某个相关词形的公共前缀 ≥ 3（短词）或 4，且 token 以该词形词干开头，
    ///    或该词形以 token 词干开头（例如 "computing" 对 "compute"）；
    /// 4. token 词干与目标词干相同。
    /// </summary>
    private static bool IsLeakingWord(string token, string cleanTarget, HashSet<string> relatedForms, string? targetStem)
    {
        string normalized = token.Trim().ToLowerInvariant();
        // One-letter tokens never count as leaks, so stray letters in a meaning survive.
        if (normalized.Length < 2)
        {
            return false;
        }

        // 安全缩写白名单内的词一律不视为泄漏
        if (SafeAbbreviations.Contains(normalized))
        {
            return false;
        }

        // ① 精确命中变形白名单
        if (relatedForms.Contains(normalized))
        {
            return true;
        }

        // 提取 token 词干
        string tokenStem = ExtractStem(normalized);

        // Each related form is tried in turn, and the first form satisfying the stem rule or the
        // prefix rule makes the token a leak.
        foreach (string form in relatedForms)
        {
            if (form.Length < 2)
            {
                continue;
            }

            if (normalized.Equals(form, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // ② 派生词：词干相同
            string formStem = ExtractStem(form);
            // Example: form "develop", token "development". "ment" is stripped to give stem
            // "develop", which equals the form's stem, so the token leaks.
            if (formStem.Length >= 3 && tokenStem.Length >= 3 && formStem.Equals(tokenStem, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // ③ prefix 比较：短词至少 3 个、其余至少 4 个字符公共前缀
            int minPrefix = Math.Min(normalized.Length, form.Length) <= 4 ? 3 : 4;
            // Example: form "run", token "runway". The shorter length is 3, so minPrefix is 3; the
            // common prefix is 3, and "runway" starts with the form stem "run", so it leaks.
            int prefix = CommonPrefix(normalized, form);
            if (prefix >= minPrefix)
            {
                // token 与 target 形成自然派生（如 comforting 与 comfortable 共享 "comfort"）
                if (normalized.StartsWith(formStem, StringComparison.OrdinalIgnoreCase)
                    || form.StartsWith(tokenStem, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        // ④ 目标词干启动匹配：target comfortable，token comfort 的情况下也清掉
        if (targetStem.Length >= 3 && tokenStem.Length >= 3 && targetStem.Equals(tokenStem, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// 通过剥离常见英文后缀提取词干，用于派生词泄漏判定。
    /// 例如：comfort→comfort；comfortable→comfort；demand→demand；development→develop；
    /// deployment→deploy；interrupted→interrupt；comforter→comfort。
    /// </summary>
    private static string ExtractStem(string word)
    {
        string w = word.Trim().ToLowerInvariant();
        // Words of three characters or fewer are returned lowercased and otherwise unchanged.
        if (w.Length <= 3)
        {
            return w;
        }

        foreach (string suffix in CommonSuffixes)
        {
            // Only the first suffix in list order that fits is removed, and it must leave at least
            // three characters. "comfortable" loses "able" to become "comfort", while "sing" is
            // too short to lose "ing".
            if (w.Length > suffix.Length + 2 && w.EndsWith(suffix, StringComparison.Ordinal))
            {
                w = w[..^suffix.Length];
                break;
            }
        }

        // 剥离双写辅音：running→run，occurred→occur
        if (w.Length >= 4 && w[^1] == w[^2])
        {
            // Example: "running" loses "ing" to become "runn", then this step gives "run".
            w = w[..^1];
        }

        // 老式尾 -e 剥离：comfortable→comfort 已由上面处理；demand/demands→demand；computed→comput
        if (w.Length >= 4 && w[^1] == 'e')
        {
            // Runs after suffix removal, so "compute" becomes "comput" and shares its stem with
            // "computing".
            w = w[..^1];
        }

        return w;
    }

    /// <summary>
    /// 计算两字符串的公共前缀长度（忽略大小写）。
    /// </summary>
    private static int CommonPrefix(string a, string b)
    {
        int n = Math.Min(a.Length, b.Length);
        int i = 0;
        // Compares lowercased characters position by position and stops at the first mismatch or
        // at the shorter length, e.g. "Play" and "plays" give 4.
        while (i < n && char.ToLowerInvariant(a[i]) == char.ToLowerInvariant(b[i]))
        {
            i++;
        }

        return i;
    }
}
