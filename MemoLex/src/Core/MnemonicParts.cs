/*
 * Turns the free-text explanation of a word's mnemonic into structured word-part breakdowns, and
 * labels each part as a prefix, suffix or root along with its part of speech. Analyze splits the
 * text into lines and gives each line to TryParseLine. That method finds the formula arrow or
 * equals sign, splits the left side on plus signs and matches each piece with the two generated
 * regexes. It then classifies each part through ClassifyRole, using the suffix and prefix sets and
 * the part-of-speech hint built by ExtractPrimaryPos. Lines that do not parse stay as narrative
 * text, and ResolveResultWord decides which word each formula produces.
 */
using System.Text.RegularExpressions;

namespace MemoLex.Core;

public static partial class MnemonicParts
{
    /// <summary>
    /// Matches one formula piece that carries a meaning. The form part allows an optional leading
    /// or trailing hyphen and letters with an optional parenthesised letter group, which may hold a
    /// "x→y" spelling change, for example "happ(y→i)". The meaning comes either in ASCII or
    /// full-width parentheses, optionally followed by a short stem-change remark, or after
    /// whitespace or a colon, where it must begin with a CJK ideograph.
    /// </summary>
    [GeneratedRegex(@"^(?<form>-?(?:[a-z]+(?:\([a-z]+(?:→[a-z]+)?\))?|\([a-z]+(?:→[a-z]+)?\)[a-z])[a-z]*-?)(?:\s*(?:（(?<meaning>[^。！？\r\n]+)）|\((?<meaning>[^。！？\r\n]+)\))(?:\s*(?:(?:的?词干)?(?:变为|变成|缩为|扩为|改为|改作)\s*[a-z-]+|的词干\s+[a-z-]+|变\s*[a-z]+\s*为\s*[a-z]+|[，,]\s*(?:历史拼写中|接后缀时|去掉|合并)[^＋+→=。！？\r\n]{2,18})\s*[，,]?)?|(?:\s+|\s*[：:]\s*)(?<meaning>[\p{IsCJKUnifiedIdeographs}][^。！？\r\n]*))$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LabeledPart();

    /// <summary>
    /// Uses the same form grammar as LabeledPart but accepts no meaning, so a bare piece such as
    /// "view" or "-ness" still parses.
    /// </summary>
    [GeneratedRegex(@"^-?(?:[a-z]+(?:\([a-z]+(?:→[a-z]+)?\))?|\([a-z]+(?:→[a-z]+)?\)[a-z])[a-z]*-?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UnlabeledPart();

    /// <summary>
    /// Suffixes that ClassifySuffixRole treats as noun-forming. It consults this set only after the
    /// meaning text has given no answer. Lookups ignore case, and the keys keep their leading
    /// hyphen because they are compared with NormalizeFormKey output.
    /// </summary>
    private static readonly HashSet<string> PureNounSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "-ion",
        "-tion",
        "-sion",
        "-ation",
        "-ition",
        "-ment",
        "-ness",
        "-ity",
        "-ety",
        "-ance",
        "-ence",
        "-ancy",
        "-ency",
        "-ism",
        "-ist",
        "-ee",
        "-eer",
        "-ier",
        "-ess",
        "-ian",
        "-ship",
        "-hood",
        "-dom",
        "-age",
        "-ure",
        "-ture",
        "-ature",
        "-ery",
        "-logy",
        "-ology",
        "-ics",
        "-graph",
        "-graphy",
        "-gram",
        "-scope",
        "-meter",
        "-metry",
        "-phobia",
        "-phile",
        "-cracy",
        "-crat",
        "-archy",
        "-um",
        "-ium",
        "-us",
        "-sis",
        "-osis",
        "-itis",
        "-ain",
        "-ette",
        "-let",
        "-ling",
        "-ade",
        "-cy",
        "-sy",
        "-tude",
        "-itude",
        "-ule",
        "-cule",
        "-cle",
        "-mony",
        "-er",
        "-or",
        "-on"
    };

    /// <summary>
    /// Verb-only suffixes. Like the noun, adjective and adverb sets below, this set applies only
    /// when the meaning text gives no part-of-speech clue.
    /// </summary>
    private static readonly HashSet<string> PureVerbSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "-ize",
        "-ise",
        "-ify",
        "-fy",
        "-esce"
    };

    private static readonly HashSet<string> PureAdjectiveSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "-able",
        "-ible",
        "-ble",
        "-ful",
        "-less",
        "-ous",
        "-ious",
        "-eous",
        "-uous",
        "-ical",
        "-etic",
        "-atic",
        "-like",
        "-some",
        "-id",
        "-ile",
        "-escent",
        "-most",
        "-proof",
        "-free",
        "-worthy",
        "-fold"
    };

    private static readonly HashSet<string> PureAdverbSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "-ally",
        "-ily",
        "-wards",
        "-wise",
        "-ways"
    };

    /// <summary>
    /// Suffixes that can form more than one part of speech. ClassifySuffixRole resolves them from
    /// the word's part-of-speech hint, and falls back to a fixed default for each key.
    /// </summary>
    private static readonly HashSet<string> MultiPosSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "-ate",
        "-al",
        "-ial",
        "-ual",
        "-ic",
        "-ive",
        "-ative",
        "-itive",
        "-ary",
        "-ory",
        "-ar",
        "-ant",
        "-ent",
        "-ient",
        "-en",
        "-ish",
        "-y",
        "-ry",
        "-ine",
        "-ite",
        "-ing",
        "-ed",
        "-ly",
        "-ward",
        "-th",
        "-ty"
    };

    /// <summary>
    /// These prefixes count as verb-forming only when the hint is a verb or the meaning reads as
    /// causative.
    /// </summary>
    private static readonly HashSet<string> CausativeVerbPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "en-",
        "em-",
        "be-"
    };

    /// <summary>
    /// These prefixes become negation prefixes only when their meaning also contains a negating or
    /// reversing word.
    /// </summary>
    private static readonly HashSet<string> NegationPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "un-",
        "in-",
        "im-",
        "il-",
        "ir-",
        "non-",
        "dis-",
        "mis-",
        "anti-",
        "counter-",
        "contra-",
        "mal-",
        "de-"
    };

    /// <summary>
    /// Stock meanings that only say "a noun/verb/... ending". BuildFocusExplanation recognises them
    /// so it can avoid writing "X means 'noun ending'". The comparison is ordinal and exact after
    /// trimming.
    /// </summary>
    private static readonly HashSet<string> GenericTailMeanings = new(StringComparer.Ordinal)
    {
        "词尾",
        "名词词尾",
        "名词后缀",
        "动词词尾",
        "动词后缀",
        "形容词词尾",
        "形容词后缀",
        "副词词尾",
        "副词后缀",
        "拉丁名词词尾",
        "法语来源的动词词尾",
        "动词或形容词词尾",
        "名词或形容词词尾"
    };

    /// <summary>
    /// Lower-cases the form and removes every parenthesised group, so "Re(d)-" becomes "re-". The
    /// result is the key used for the role checks and the set lookups.
    /// </summary>
    public static string NormalizeFormKey(string form)
    {
        string key = form.Trim().ToLowerInvariant();
        string core = Regex.Replace(key, @"\([^)]*\)", "");
        // If the whole form was a parenthesised group, for example "(e)", the stripped core is
        // empty, so the lower-cased form is kept rather than an empty key.
        return core.Length > 0 ? core : key;
    }

    /// <summary>从主义项派生出用于助记推断的词性提示。含多个词性时使用首个 POS；只有唯一词性时使用 only:POS。</summary>
    public static string ExtractPrimaryPos(string displayMeaning)
    {
        if (string.IsNullOrWhiteSpace(displayMeaning))
        {
            return "";
        }

        // Works on each non-blank line of the display meaning. It takes the label that
        // DictionaryEntry.SplitDisplaySense returns for the line, maps it to a coarse group and
        // keeps each distinct group in order of first appearance.
        var lines = displayMeaning
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var poses = new List<string>();
        foreach (var line in lines)
        {
            var (pos, _) = DictionaryEntry.SplitDisplaySense(line);
            string normalized = NormalizePosGroup(pos);
            if (normalized.Length > 0 && !poses.Contains(normalized, StringComparer.Ordinal))
            {
                poses.Add(normalized);
            }
        }

        if (poses.Count == 0)
        {
            return "";
        }

        // Example: lines "adj. ..." and "n. ..." give "adj", while a single "n." line gives
        // "only:n". The "only:" marker lets ClassifyRole trust the hint over the suffix's usual
        // reading.
        return poses.Count == 1 ? "only:" + poses[0] : poses[0];
    }

    /// <summary>
    /// Decodes the string from ExtractPrimaryPos back into a group and a flag saying whether that
    /// group was the word's only part of speech.
    /// </summary>
    private static (string pos, bool exclusive) ParsePosHint(string? wordPrimaryPos)
    {
        if (string.IsNullOrWhiteSpace(wordPrimaryPos))
        {
            return ("", false);
        }

        string raw = wordPrimaryPos.Trim();
        if (raw.StartsWith("only:", StringComparison.OrdinalIgnoreCase))
        {
            // Removes the five-character "only:" marker before normalising what follows it.
            return (NormalizePosGroup(raw[5..]), true);
        }

        return (NormalizePosGroup(raw), false);
    }

    /// <summary>
    /// Maps a dictionary part-of-speech label onto one of "adv", "adj", "v", "n" or "num". Any
    /// other label, for example a preposition, gives an empty string, which later means that no
    /// hint is available.
    /// </summary>
    private static string NormalizePosGroup(string pos)
    {
        if (string.IsNullOrWhiteSpace(pos))
        {
            return "";
        }

        string p = pos.Trim().ToLowerInvariant();
        if (p.StartsWith("adv") || p.StartsWith("ad."))
        {
            return "adv";
        }

        if (p.StartsWith("adj") || p.StartsWith("a."))
        {
            return "adj";
        }

        if (p.StartsWith("vt") || p.StartsWith("vi") || p.StartsWith("v."))
        {
            return "v";
        }

        // Only an exact "n" or an "n." prefix counts as a noun, so "num" is not caught here and
        // reaches the numeral check below.
        if (p.StartsWith("n.") || p == "n")
        {
            return "n";
        }

        if (p.StartsWith("num"))
        {
            return "num";
        }

        return "";
    }

    public static string ClassifyRole(string form, int index, int totalCount) =>
        ClassifyRole(form, "", index, totalCount);

    /// <summary>
    /// The hyphen position in the normalised key picks the branch: a leading hyphen only means a
    /// suffix, a trailing hyphen only means a prefix, both mean an affix, and neither means a root.
    /// </summary>
    public static string ClassifyRole(string form, string meaning, int index, int totalCount, string? wordPrimaryPos = null)
    {
        string key = NormalizeFormKey(form.Trim());
        var (pos, exclusivePos) = ParsePosHint(wordPrimaryPos);
        // Only the last part of a formula can receive the exclusive-hint override, since the
        // suffix at the end of the word decides its part of speech.
        bool isFinal = index == totalCount - 1;

        if (key.StartsWith('-') && !key.EndsWith('-'))
        {
            return ClassifySuffixRole(key, meaning, pos, exclusivePos && isFinal);
        }

        if (key.EndsWith('-') && !key.StartsWith('-'))
        {
            return ClassifyPrefixRole(key, meaning, pos);
        }

        if (key.StartsWith('-') && key.EndsWith('-'))
        {
            return "词缀";
        }

        return "词根";
    }

    /// <summary>
    /// Checks run in a fixed order, and the first match wins. The order is: an exclusive hint on a
    /// multi-POS suffix, explicit two-POS phrases in the meaning, single POS words, meaning wording
    /// heuristics, set membership, and finally the generic suffix label.
    /// </summary>
    private static string ClassifySuffixRole(string key, string meaning, string pos, bool exclusiveFinalPos)
    {
        string m = (meaning ?? "").Trim();

        // Example: "-al" as the last part of a word whose only part of speech is noun yields a
        // noun suffix. Without the exclusive hint it would fall through to the adjective default.
        if (exclusiveFinalPos && MultiPosSuffixes.Contains(key))
        {
            if (pos == "n")
            {
                return "名词后缀";
            }

            if (pos == "v")
            {
                return "动词后缀";
            }

            if (pos == "adj")
            {
                return "形容词后缀";
            }

            if (pos == "adv")
            {
                return "副词后缀";
            }

            if (pos == "num")
            {
                return "数词后缀";
            }
        }

        // When the meaning names two parts of speech, the hint picks one of them. With no usable
        // hint, a combined label is returned.
        if (m.Contains("名词或形容词") || m.Contains("形容词或名词"))
        {
            return pos == "n" ? "名词后缀" : pos == "adj" ? "形容词后缀" : "名/形后缀";
        }

        if (m.Contains("动词或形容词") || m.Contains("形容词或动词"))
        {
            return pos == "v" ? "动词后缀" : pos == "adj" ? "形容词后缀" : "动/形后缀";
        }

        if (m.Contains("名词或动词") || m.Contains("动词或名词"))
        {
            return pos == "n" ? "名词后缀" : pos == "v" ? "动词后缀" : "名/动后缀";
        }

        if (m.Contains("形容词或副词") || m.Contains("副词或形容词"))
        {
            return pos == "adv" ? "副词后缀" : pos == "adj" ? "形容词后缀" : "形/副后缀";
        }

        // The adverb word is tested before the adjective word, so a meaning that mentions both is
        // classed as an adverb suffix.
        if (m.Contains("副词"))
        {
            return "副词后缀";
        }

        if (m.Contains("形容词"))
        {
            return "形容词后缀";
        }

        if (m.Contains("动词") || m.Contains("动作词尾") || m.Contains("反复动作"))
        {
            return "动词后缀";
        }

        if (m.Contains("名词") || m.Contains("物体词尾") || m.Contains("物质名称") || m.Contains("元素名") || m.Contains("地点词尾") || m.Contains("小称词尾"))
        {
            return "名词后缀";
        }

        if (m.Contains("序数") || m.Contains("十的倍数") || m.Contains("数词"))
        {
            return "数词后缀";
        }

        // These heuristics read the wording of a non-empty meaning. For example, a meaning ending
        // in the adjectival particle "的" is adjective-like, and one naming a person, process or
        // state is noun-like.
        if (m.Length > 0)
        {
            if (m.Contains("……地") || m.Contains("地，表") || m.Contains("地；表") || m.Contains("在……方面"))
            {
                return "副词后缀";
            }

            if (m.Contains("朝……方向") || m.Contains("朝某方向"))
            {
                return pos == "adj" ? "形容词后缀" : "副词后缀";
            }

            bool verbLike = m.StartsWith('使')
                || m.Contains("使成为") || m.Contains("使变得") || m.Contains("使……")
                || m.Contains("化为") || m.Contains("变成");
            // Causative wording makes the suffix verbal unless the meaning ends in "的", which
            // marks it as adjectival instead.
            if (verbLike && !m.EndsWith('的'))
            {
                return "动词后缀";
            }

            bool adjLike = m.EndsWith('的')
                || m.Contains("……的")
                || m.Contains("有关的") || m.Contains("相关的")
                || m.Contains("倾向的") || m.Contains("性质的") || m.Contains("特点的")
                || m.Contains("作用的") || m.Contains("能力的")
                || m.Contains("满……的") || m.Contains("缺少……的")
                || m.Contains("制成的")
                || m.Contains("比较级") || m.Contains("最高级");

            bool nounLike = m.Contains("的人") || m.Contains("相关的人")
                || m.Contains("相关场所") || m.Contains("相关事物")
                || m.Contains("从业者") || m.Contains("信奉者")
                || m.Contains("行为") || m.Contains("过程") || m.Contains("结果")
                || m.Contains("状态") || m.Contains("性质") || m.Contains("程度")
                || m.Contains("领域") || m.Contains("身份") || m.Contains("关系")
                || m.Contains("技能") || m.Contains("思想") || m.Contains("制度")
                || m.Contains("学说") || m.Contains("学科") || m.Contains("研究")
                || m.Contains("行业") || m.Contains("集合") || m.Contains("场所")
                || m.Contains("数量") || m.Contains("工具") || m.Contains("装置")
                || m.Contains("微粒") || m.Contains("事物") || m.Contains("用品")
                || m.Contains("复数") || m.Contains("现象") || m.Contains("机构")
                || m.Contains("职能") || m == "人";

            // When the wording suggests both adjective and noun, phrases of the "having ...
            // nature/ability" kind settle it as adjectival. Otherwise the hint decides.
            if (adjLike && nounLike)
            {
                if (m.Contains("具有……性质的") || m.Contains("有……性质的")
                    || m.Contains("有……作用或性质的") || m.Contains("有……作用或倾向的")
                    || m.Contains("具有……作用的") || m.Contains("有……特点的") || m.Contains("有……能力的"))
                {
                    return "形容词后缀";
                }

                return pos == "n" ? "名词后缀" : pos == "adj" ? "形容词后缀" : "形/名后缀";
            }

            if (adjLike && !nounLike)
            {
                // "-ing" with adjective-like wording still becomes a noun suffix when the word's
                // hint is a noun, as in a gerund.
                return key == "-ing" && pos == "n" ? "名词后缀" : "形容词后缀";
            }

            if (nounLike)
            {
                return "名词后缀";
            }

            if (m.Contains("正在进行"))
            {
                return pos == "n" ? "名词后缀" : "形容词后缀";
            }
        }

        // Reached only when the meaning is empty or matched none of the wording checks.
        if (PureVerbSuffixes.Contains(key))
        {
            return "动词后缀";
        }

        if (PureAdverbSuffixes.Contains(key))
        {
            return "副词后缀";
        }

        if (PureNounSuffixes.Contains(key))
        {
            return "名词后缀";
        }

        if (PureAdjectiveSuffixes.Contains(key))
        {
            return "形容词后缀";
        }

        // A multi-POS suffix follows the hint when one is present. Without a hint, each key has
        // its own default, and any key not listed is treated as adjectival.
        if (MultiPosSuffixes.Contains(key))
        {
            if (pos == "v")
            {
                return "动词后缀";
            }

            if (pos == "n")
            {
                return "名词后缀";
            }

            if (pos == "adj")
            {
                return "形容词后缀";
            }

            if (pos == "adv")
            {
                return "副词后缀";
            }

            if (pos == "num")
            {
                return "数词后缀";
            }

            if (key == "-ly" || key == "-ward")
            {
                return "副词后缀";
            }

            if (key == "-ate" || key == "-en")
            {
                return "动词后缀";
            }

            if (key == "-y" || key == "-ry" || key == "-th" || key == "-ty")
            {
                return "名词后缀";
            }

            return "形容词后缀";
        }

        // The key appears in no set and no meaning clue matched, so only the generic suffix label
        // is returned.
        return "后缀";
    }

    /// <summary>
    /// Meaning text that names a part of speech wins over every key-based rule. The key sets are
    /// consulted only after that.
    /// </summary>
    private static string ClassifyPrefixRole(string key, string meaning, string pos)
    {
        string m = (meaning ?? "").Trim();

        if (m.Contains("动词"))
        {
            return "动词前缀";
        }

        if (m.Contains("形容词"))
        {
            return "形容词前缀";
        }

        if (m.Contains("副词"))
        {
            return "副词前缀";
        }

        if (m.Contains("名词"))
        {
            return "名词前缀";
        }

        if (CausativeVerbPrefixes.Contains(key))
        {
            if (pos == "v" || m.StartsWith('使') || m.Contains("使成为") || m.Contains("使具有")
                || m.Contains("使进入") || m.Contains("遍及") || m.Contains("置于"))
            {
                return "动词前缀";
            }
        }

        // "a-" that expresses a state or a location becomes an adjective or adverb prefix
        // depending on the hint, or a combined label when there is no hint.
        if (key == "a-")
        {
            if (m.Contains("处于") || m.Contains("状态") || m.StartsWith('在'))
            {
                return pos == "adv" ? "副词前缀" : pos == "adj" ? "形容词前缀" : "形/副前缀";
            }
        }

        if (NegationPrefixes.Contains(key))
        {
            if (m.Contains('不') || m.Contains('非') || m.Contains('无') || m.Contains('未')
                || m.Contains("反向") || m.Contains("相反") || m.Contains("否定") || m.Contains("取消")
                || m.Contains("错误") || m.Contains("去掉") || m.Contains("去除") || m.Contains("对抗"))
            {
                return "否定前缀";
            }
        }

        return "前缀";
    }

    /// <summary>
    /// Builds the one-line explanation shown for a part.
    /// </summary>
    public static string BuildFocusExplanation(
        string form,
        string meaning,
        string role,
        IReadOnlyList<string> examples)
    {
        string m = meaning.Trim().TrimEnd('。', '；', ';');
        // Trailing full stops and semicolons are removed before the lookup, so "名词词尾。" still
        // counts as generic. A generic meaning paired with a bare role label keeps the ordinary
        // "means ..." wording.
        bool isGeneric = GenericTailMeanings.Contains(m) && role is not ("前缀" or "后缀" or "词缀" or "词根");

        string head;
        if (isGeneric)
        {
            // Example: role "名词后缀" becomes "名词", which produces a head that says the part forms a
            // noun.
            string shortRole = role.Replace("后缀", "").Replace("前缀", "");
            head = $"{role} {form}（构成{shortRole}）";
        }
        else
        {
            head = $"{role} {form} 表示「{m}」";
        }

        // A pattern match is used here, so a null examples list behaves like an empty one and the
        // sentence simply ends.
        if (examples is { Count: > 0 })
        {
            return head + "，常见于 " + string.Join("、", examples) + "。";
        }

        return head + "。";
    }

    /// <summary>
    /// Convenience wrapper that returns only the breakdowns from Analyze and discards the
    /// narrative.
    /// </summary>
    public static IReadOnlyList<MnemonicBreakdown> Parse(
        string word,
        string type,
        string text,
        Func<string, string, string, IReadOnlyList<string>>? findExamples = null,
        string? wordPrimaryPos = null)
    {
        return Analyze(word, type, text, findExamples, wordPrimaryPos).Breakdowns;
    }

    public static MnemonicAnalysis Analyze(
        string word,
        string type,
        string text,
        Func<string, string, string, IReadOnlyList<string>>? findExamples = null,
        string? wordPrimaryPos = null)
    {
        // Only the two root/affix mnemonic types are parsed. For any other type the result has no
        // breakdowns, and the original text is kept whole as the narrative.
        string normalizedType = MnemonicTypes.Normalize(type);
        if (normalizedType != "词根词缀" && normalizedType != "派生")
        {
            return new MnemonicAnalysis(Array.Empty<MnemonicBreakdown>(), text);
        }

        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var parsed = new List<MnemonicBreakdown>();
        var narrative = new List<string>();

        foreach (string line in lines)
        {
            // At most three formula lines become breakdowns, and every line after the third goes
            // to the narrative. Only the first parsed line is primary, which means it alone
            // receives the word's POS hint and the edit-distance match for the result word.
            if (parsed.Count < 3 && TryParseLine(
                    word,
                    line,
                    isPrimary: parsed.Count == 0,
                    findExamples,
                    wordPrimaryPos,
                    out MnemonicBreakdown? breakdown,
                    out string? extraBefore,
                    out string? extraAfter))
            {
                if (!string.IsNullOrWhiteSpace(extraBefore))
                {
                    narrative.Add(extraBefore);
                }

                parsed.Add(breakdown!);
                if (!string.IsNullOrWhiteSpace(extraAfter))
                {
                    narrative.Add(extraAfter);
                }
            }
            else
            {
                narrative.Add(line);
            }
        }

        // When no line parsed, the untouched original text is returned rather than the rejoined
        // lines, so line endings and blank lines survive.
        if (parsed.Count == 0)
        {
            return new MnemonicAnalysis(Array.Empty<MnemonicBreakdown>(), text);
        }

        return new MnemonicAnalysis(parsed, string.Join("\n", narrative));
    }

    /// <summary>
    /// Returns false, leaving the line as narrative, unless the line is a formula of 2–8
    /// recognisable parts with at least two meanings and a non-empty result.
    /// </summary>
    private static bool TryParseLine(
        string word,
        string line,
        bool isPrimary,
        Func<string, string, string, IReadOnlyList<string>>? findExamples,
        string? wordPrimaryPos,
        out MnemonicBreakdown? breakdown,
        out string? extraBefore,
        out string? extraAfter)
    {
        breakdown = null;
        extraBefore = null;
        extraAfter = null;

        string working = line;
        // Arrows inside parentheses are skipped, so a spelling change like "(y→i)" inside a form
        // is never taken as the formula arrow.
        int arrowIndex = FindFormulaBoundary(working);
        if (arrowIndex < 0)
        {
            return false;
        }

        // Any lead-in sentence before the formula, ending with a top-level "。" or "；", is moved to
        // extraBefore. The boundary is then searched again, because the index shifts once the
        // lead-in is removed.
        int leadIn = LastTopLevelSentenceStop(working, arrowIndex);
        if (leadIn >= 0)
        {
            extraBefore = working[..(leadIn + 1)].Trim();
            working = working[(leadIn + 1)..].Trim();
            arrowIndex = FindFormulaBoundary(working);
            if (arrowIndex < 0)
            {
                return false;
            }
        }

        // Both ASCII and full-width plus signs split parts. Empty entries are kept, so "a++b"
        // produces an empty piece, which then fails both regexes.
        string[] formsRaw = working[..arrowIndex].Split(new[] { '+', '＋' }, StringSplitOptions.TrimEntries);

        if (formsRaw.Length < 2 || formsRaw.Length > 8)
        {
            return false;
        }

        var extracted = new List<(string form, string meaning)>(formsRaw.Length);
        foreach (string raw in formsRaw)
        {
            Match m = LabeledPart().Match(raw);
            if (m.Success)
            {
                string meaning = m.Groups["meaning"].Value.Trim();

                // A meaning with unbalanced parentheses is rejected here, and the piece then gets
                // one more chance as an unlabeled form.
                if (meaning.Length > 0 && HasBalancedParens(meaning))
                {
                    extracted.Add((m.Groups["form"].Value, meaning));
                    continue;
                }
            }

            if (UnlabeledPart().IsMatch(raw))
            {
                extracted.Add((raw, ""));
                continue;
            }

            // A single unrecognisable piece rejects the whole line.
            return false;
        }

        // Requiring two meanings keeps ordinary sentences that happen to contain "+" and an arrow
        // from being parsed as formulas.
        if (extracted.Count(part => part.meaning.Length > 0) < 2)
        {
            return false;
        }

        string tail = working[(arrowIndex + 1)..].Trim();
        if (tail.Length == 0)
        {
            return false;
        }

        // Only a top-level "。" that is not the final character can split the tail. The text after
        // it is moved to extraAfter only if it starts like a new word note, such as "dict (…)".
        int trailingBreak = FirstTopLevelSentenceStop(tail);
        if (trailingBreak >= 0 && trailingBreak < tail.Length - 1)
        {
            string trailing = tail[(trailingBreak + 1)..].Trim();
            if (LooksLikeTrailingNote(trailing))
            {
                extraAfter = trailing;
                tail = tail[..(trailingBreak + 1)].Trim();
            }
        }

        // Secondary formula lines get no POS hint, so their suffix roles rest on meaning text and
        // the key sets alone.
        string? wordPos = isPrimary ? wordPrimaryPos : null;
        var parts = new List<MnemonicPart>(extracted.Count);
        for (int i = 0; i < extracted.Count; i++)
        {
            var (form, meaning) = extracted[i];
            string role = ClassifyRole(form, meaning, i, extracted.Count, wordPos);
            var guideEntry = RootAffixGuide.FindByForm(form, meaning, role);
            IReadOnlyList<string> examples = meaning.Length > 0 && findExamples != null
                ? findExamples(form, meaning, word)
                : Array.Empty<string>();
            string? focus = meaning.Length > 0 ? BuildFocusExplanation(form, meaning, role, examples) : null;
            // Variants are listed only when the guide entry has more than one. The entries
            // "pre-multi" and "root-tele" are excluded by id.
            string? variants = guideEntry is { Variants.Count: > 1 and var n } && n > 0 &&
                               guideEntry.Id != "pre-multi" && guideEntry.Id != "root-tele"
                ? string.Join(" / ", guideEntry.Variants)
                : null;
            string roleTip = RootAffixGuide.RoleBeginnerNote(role);
            parts.Add(new MnemonicPart(
                form,
                meaning,
                role,
                examples,
                focus,
                guideEntry?.BeginnerTip,
                guideEntry?.Id,
                variants,
                roleTip));
        }

        // The breakdown's result word comes from ResolveResultWord, which may be null for
        // secondary lines.
        breakdown = new MnemonicBreakdown(parts, tail, ResolveResultWord(word, parts, isPrimary));
        return true;
    }

    /// <summary>
    /// Returns the index of the earliest "→", "=" or "＝" that lies outside parentheses, or -1 if
    /// there is none. Each match inside parentheses moves the search start one character past it.
    /// </summary>
    private static int FindFormulaBoundary(string text)
    {
        int start = 0;
        while (start < text.Length)
        {
            int arrow = text.IndexOf('→', start);
            int equals = text.IndexOfAny(new[] { '=', '＝' }, start);
            int index = arrow < 0 ? equals :
                equals < 0 ? arrow :
                Math.Min(arrow, equals);
            if (index < 0)
            {
                return -1;
            }

            if (!IsInsideParentheses(text, index))
            {
                return index;
            }

            start = index + 1;
        }

        return -1;
    }

    /// <summary>
    /// Returns the last "。" or "；" at parenthesis depth zero before endExclusive. An unmatched
    /// closing parenthesis does not push the depth below zero.
    /// </summary>
    private static int LastTopLevelSentenceStop(string text, int endExclusive)
    {
        int depth = 0;
        int stop = -1;
        for (int i = 0; i < endExclusive; i++)
        {
            char c = text[i];
            if (c is '(' or '（')
            {
                depth++;
                continue;
            }

            if (c is ')' or '）')
            {
                if (depth > 0)
                {
                    depth--;
                    continue;
                }
            }

            if (depth == 0 && c is '。' or '；')
            {
                stop = i;
            }
        }

        return stop;
    }

    /// <summary>
    /// Unlike LastTopLevelSentenceStop, only "。" counts here, so a "；" inside the result text never
    /// splits off a trailing note.
    /// </summary>
    private static int FirstTopLevelSentenceStop(string text)
    {
        int depth = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '(' or '（')
            {
                depth++;
                continue;
            }

            if (c is ')' or '）')
            {
                if (depth > 0)
                {
                    depth--;
                    continue;
                }
            }

            if (depth == 0 && c == '。')
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// ASCII and full-width brackets are treated as one kind, so "(…）" counts as balanced. A closer
    /// that appears before any opener fails at once.
    /// </summary>
    private static bool HasBalancedParens(string text)
    {
        int depth = 0;

        foreach (char c in text)
        {
            if (c is '(' or '（')
            {
                depth++;
            }
            else if (c is ')' or '）')
            {
                if (depth == 0)
                {
                    return false;
                }

                depth--;
            }
        }

        return depth == 0;
    }

    /// <summary>
    /// Requires at least two letters or hyphens, then optional space, then an opening parenthesis
    /// or a colon.
    /// </summary>
    private static bool LooksLikeTrailingNote(string tail)
    {
        return Regex.IsMatch(tail, @"^[a-zA-Z-]{2,}\s*(?:（|\(|[：:])");
    }

    /// <summary>
    /// Counts depth over the characters before index. A nonzero depth means the character sits
    /// inside an open group.
    /// </summary>
    private static bool IsInsideParentheses(string text, int index)
    {
        int depth = 0;
        for (int i = 0; i < index; i++)
        {
            char c = text[i];
            if (c is '(' or '（')
            {
                depth++;
            }
            else if (c is ')' or '）' && depth > 0)
            {
                depth--;
            }
        }

        return depth > 0;
    }

    /// <summary>
    /// Tries progressively looser ways to rebuild the entry word from the parts. These are exact
    /// concatenation with or without the optional letters, then silent-e dropping, then, for the
    /// primary line only, an edit distance of at most two.
    /// </summary>
    private static string? ResolveResultWord(string entryWord, IReadOnlyList<MnemonicPart> parts, bool isPrimary)
    {
        if (string.IsNullOrWhiteSpace(entryWord))
        {
            return null;
        }

        string withParens = string.Concat(parts.Select(p => ApplyParen(p.Form, true)));
        string stripped = string.Concat(parts.Select(p => ApplyParen(p.Form, false)));

        if (MatchesWord(entryWord, withParens) || MatchesWord(entryWord, stripped))
        {
            return entryWord;
        }

        string silentEDropped = CombineWithSilentEDrop(parts);
        if (MatchesWord(entryWord, silentEDropped))
        {
            return entryWord;
        }

        if (isPrimary && entryWord.Length >= 4
            && EditDistance(entryWord.ToLowerInvariant(), stripped.ToLowerInvariant()) <= 2)
        {
            return entryWord;
        }

        // Example: entry "unhappiness" with a secondary line "happ(y→i)+-ness" gives "happiness".
        // That string is all letters and contained in the entry word, so it becomes the result.
        if (!isPrimary && stripped.Length >= 3 && stripped.All(char.IsAsciiLetter)
            && entryWord.Contains(stripped, StringComparison.OrdinalIgnoreCase))
        {
            return stripped.ToLowerInvariant();
        }

        // A primary line that matched nothing still falls back to the entry word, while a
        // secondary line gets null.
        return isPrimary ? entryWord : null;
    }

    /// <summary>
    /// Removes hyphens and resolves parentheses. With keepParen the optional letters stay, so
    /// "dict(e)" becomes "dicte", and without it they are dropped, giving "dict".
    /// </summary>
    private static string ApplyParen(string form, bool keepParen)
    {
        string f = form.Replace("-", "");
        if (f.Contains('→'))
        {
            // A form containing "→" has every "(x→y)" group replaced by its target letters
            // whatever keepParen says, so "happ(y→i)" becomes "happi".
            return Regex.Replace(f, @"\([a-z]+→([a-z]+)\)", "$1", RegexOptions.IgnoreCase);
        }

        if (!keepParen)
        {
            return Regex.Replace(f, @"\([^)]*\)", "");
        }

        return f.Replace("(", "").Replace(")", "");
    }

    /// <summary>
    /// Joins the stripped forms, dropping a final "e" before a part that starts with a vowel or
    /// "y". For example, "dispute" plus "-able" gives "disputable".
    /// </summary>
    private static string CombineWithSilentEDrop(IReadOnlyList<MnemonicPart> parts)
    {
        string combined = "";
        foreach (MnemonicPart part in parts)
        {
            string next = ApplyParen(part.Form, false);
            if (combined.EndsWith('e') && next.Length > 0 && "aeiouy".Contains(char.ToLowerInvariant(next[0])))
            {
                combined = combined[..^1];
            }

            combined += next;
        }

        return combined;
    }

    private static bool MatchesWord(string expected, string candidate) =>
        candidate.Equals(expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Levenshtein distance kept in two rolling rows, where each cell takes the cheapest of insert,
    /// delete or substitute.
    /// </summary>
    private static int EditDistance(string left, string right)
    {
        // The distance is at least the length difference, and callers only test for a value of at
        // most two, so a gap larger than two returns 3 without building the table.
        if (Math.Abs(left.Length - right.Length) > 2)
        {
            return 3;
        }

        int[] prev = new int[right.Length + 1];
        int[] curr = new int[right.Length + 1];
        for (int j = 0; j <= right.Length; j++)
        {
            prev[j] = j;
        }

        for (int i = 1; i <= left.Length; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= right.Length; j++)
            {
                int cost = left[i - 1] == right[j - 1] ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }

            (prev, curr) = (curr, prev);
        }

        // After the final swap, prev holds the last computed row, and its last cell is the full
        // distance.
        return prev[right.Length];
    }
}

