/*
 * Builds a comparison report for one headword against its synonyms or its easily confused
 * look-alikes. BuildAsync looks up relations and dictionary entries, puts an optional focus word
 * first, keeps at most 12 candidates, and for each one derives parts of speech, sense tokens,
 * shared senses, spelling spans, a memory hook and a usage verdict. The private helpers parse each
 * display-meaning line through DictionaryEntry.SplitDisplaySense and then normalize part-of-speech
 * labels into buckets. They also split Chinese sense text into tokens. The only shared state is
 * the read-only prefix and suffix tables and the generated regexes.
 */
using System.Text.RegularExpressions;

namespace MemoLex.Core;

/// <summary>
/// 词典专属对比面板：把「近义」与「易混」词组按统一规则整理，在一栏内给出核心义、词性、拼写与用法辨析。
///
/// 1) 近义模式：按词性、语域与义项重合度生成辨析说明，并附固定搭配。
/// 2) 易混模式：按拼写差异高亮拆分，并附主义、词性与记忆钩子。
/// </summary>
public static partial class WordContrast
{
    /// <summary>
    /// Returns null only when the word is empty or whitespace. Cancellation reaches LookupAsync and
    /// LookupPhrases and is also checked before each candidate, so a cancelled build throws rather
    /// than returning a partial report.
    /// </summary>
    public static async Task<WordContrastReport?> BuildAsync(
        string word,
        string? mode,
        LocalDictionary dictionary,
        RelatedWords relatedWords,
        MnemonicStore? mnemonics = null,
        string? accountKey = null,
        string? focusWord = null,
        CancellationToken cancellationToken = default)
    {
        var cleanWord = (word ?? "").Trim();
        if (cleanWord.Length == 0) return null;
        // Only "similar", in any letter case, selects the confusable mode; null, an empty string
        // or any other value falls back to "synonym".
        var normalizedMode = string.Equals(mode, "similar", StringComparison.OrdinalIgnoreCase) ? "similar" : "synonym";

        var relations = await relatedWords.LookupAsync(cleanWord, cancellationToken);
        var targetEntry = dictionary.Lookup(cleanWord);
        // When the dictionary has no entry, the trimmed input is used as the word and the meaning
        // is "". As a result the part of speech, core sense and sense tokens all come out empty
        // for the target.
        var targetWord = targetEntry?.word ?? cleanWord;
        var targetMeaning = targetEntry?.DisplayMeaning ?? "";
        var targetPhonetic = FormatPhonetic(targetEntry?.phonetic);
        var targetPos = ExtractPrimaryPos(targetMeaning);
        var targetPosGroup = NormalizePosBucket(targetPos);
        var targetAllGroups = ExtractAllPosGroups(targetMeaning);
        var targetCore = BriefPrimarySense(targetMeaning);
        // A null filter keeps every row, so these are the target's sense tokens across all parts
        // of speech, capped at 8 by ExtractSenseTokens.
        var targetSenses = ExtractSenseTokens(targetMeaning, null);
        var targetMnemonic = ReadMnemonicSummary(mnemonics, targetWord, accountKey);
        // These are up to three case-insensitively distinct target phrases. They are attached to
        // every entry as the target side, while candidate phrases are filled only in synonym mode.
        var phrases = relatedWords.LookupPhrases(targetWord, cancellationToken)
            .Select(p => p.Word)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToArray();

        // ToList copies the relation sequence, so the focus reordering below never alters the
        // lookup result.
        var candidates = normalizedMode == "similar"
            ? relations.Similar.ToList()
            : relations.Synonyms.ToList();

        // 外部传入焦点词时优先顶到第一位(即把它放在候选首位)，其余保持原顺序
        if (!string.IsNullOrWhiteSpace(focusWord))
        {
            // The focus word is compared trimmed and case-insensitively. An index of 0 needs no
            // move, so only an index above 0 is moved to the front.
            var focusIndex = candidates.FindIndex(r => r.Word.Equals(focusWord.Trim(), StringComparison.OrdinalIgnoreCase));
            if (focusIndex > 0)
            {
                var focus = candidates[focusIndex];
                candidates.RemoveAt(focusIndex);
                candidates.Insert(0, focus);
            }
            else if (focusIndex < 0 && !focusWord.Trim().Equals(targetWord, StringComparison.OrdinalIgnoreCase))
            {
                // 候选中没有该词，尝试用词典查并插入
                var focusEntry = dictionary.Lookup(focusWord.Trim());
                if (focusEntry is not null && !string.IsNullOrWhiteSpace(focusEntry.DisplayMeaning))
                {
                    candidates.Insert(0, new RelatedWord(focusEntry.word, focusEntry.DisplayMeaning));
                }
            }
        }

        // The confusion group and the headword hook are computed only in confusable mode; in
        // synonym mode the hook stays "".
        var confusionTarget = normalizedMode == "similar" ? WordConfusionBank.FindGroup(targetWord) : null;
        var memoryHook = normalizedMode == "similar"
            ? BuildMemoryHook(targetWord, targetCore, targetPos, targetMnemonic, confusionTarget)
            : "";
        // With no candidates the report still carries the target's phonetic, part of speech,
        // meanings, mnemonic and phrases, with an empty entry list.
        if (candidates.Count == 0)
            return new WordContrastReport(normalizedMode, targetWord, targetPhonetic, targetPos, CompactMeaning(targetMeaning), targetCore, targetMnemonic, phrases, Array.Empty<WordContrastEntry>(), "", memoryHook, null);

        // The cap of 12 is applied after the focus reordering, so a focus word placed first always
        // survives it.
        var limited = candidates.Take(12).ToList();
        // The target's register is computed once and reused for every candidate's verdict.
        var targetRegister = DescribeRegister(targetEntry, dictionary.FrequencyRank(targetWord));
        var result = new List<WordContrastEntry>(limited.Count);

        foreach (var cand in limited)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var candEntry = dictionary.Lookup(cand.Word);
            var candWord = candEntry?.word ?? cand.Word;
            // The dictionary meaning wins when it is non-blank; otherwise the meaning carried by
            // the relation is used.
            var candMeaning = !string.IsNullOrWhiteSpace(candEntry?.DisplayMeaning) ? candEntry.DisplayMeaning! : cand.Meaning;
            var candPhonetic = FormatPhonetic(candEntry?.phonetic);

            var candPos = ExtractPrimaryPos(candMeaning);
            var candPosGroup = NormalizePosBucket(candPos);
            var candPosLabels = ExtractAllPosLabels(candMeaning);
            var candPosAll = ExtractAllPosGroups(candMeaning);
            var candCore = BriefPrimarySense(candMeaning);
            // Picks a shared part-of-speech bucket: first the target's primary bucket if it
            // appears in any candidate row, otherwise the candidate's primary bucket if it appears
            // in any target row, otherwise null. For example, a "vt." target and a candidate with
            // both n. and v. rows yields "v".
            var posOverlap = targetPosGroup.Length > 0 && candPosAll.Contains(targetPosGroup)
                ? targetPosGroup
                : candPosGroup.Length > 0 && targetAllGroups.Contains(candPosGroup)
                    ? candPosGroup
                    : null;

            var candSenses = ExtractSenseTokens(candMeaning, null);
            var shared = FindSharedSenses(targetSenses, candSenses);

            // With an overlap, only rows in that bucket (plus rows whose label does not normalize)
            // feed the senses. When that filter leaves nothing, the full sense list is restored
            // below.
            var targetUnique = posOverlap is not null ? ExtractSenseTokens(targetMeaning!, posOverlap) : targetSenses;
            var candUnique = posOverlap is not null ? ExtractSenseTokens(candMeaning, posOverlap) : candSenses;
            if (targetUnique.Length == 0) targetUnique = targetSenses;
            if (candUnique.Length == 0) candUnique = candSenses;

            // Senses already represented by a shared sense, exactly or by substring, are dropped,
            // and at most three are kept on each side.
            var uniqueTargetViz = targetUnique
                .Where(s => !IsCoveredByShared(s, shared))
                .Take(3)
                .ToArray();
            var uniqueCandViz = candUnique
                .Where(s => !IsCoveredByShared(s, shared))
                .Take(3)
                .ToArray();

            // The summary depends only on the buckets, so it is built in both modes.
            var posSummary = BuildPosSummary(targetWord, targetPos, targetPosGroup, targetAllGroups, candWord, candPos, candPosGroup, candPosAll);

            var candMnemonic = ReadMnemonicSummary(mnemonics, candWord, accountKey);
            var candPhrases = normalizedMode == "synonym"
                ? relatedWords.LookupPhrases(candWord, cancellationToken)
                    .Select(p => p.Word)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(3)
                    .ToArray()
                : Array.Empty<string>();
            // A pair group exists only when the target's confusion group lists the candidate as a
            // member. When there is none, the candidate's hook falls back to the candidate's own
            // group.
            var pairConfusion = normalizedMode == "similar" ? FindSharedConfusionGroup(targetWord, candWord) : null;
            // The identical-text slot returned here is always "", because
            // BuildPairwiseSpellingComparison never fills it.
            var (pairSpelling, pairCandSpelling, pairIdentical) =
                BuildPairwiseSpellingComparison(targetWord, candWord, pairConfusion);
            var hook = normalizedMode == "similar"
                ? BuildMemoryHook(candWord, candCore, candPos, candMnemonic, pairConfusion ?? WordConfusionBank.FindGroup(candWord))
                : "";

            // 类型 B 近义辨析：有主义 + 边际差异的自然语言
            string distinct = "";
            string usageTarget = "";
            string usageCand = "";
            // The default shared display is the first three computed shared senses. A curated
            // synonym pair replaces it with the group's single shared meaning.
            var sharedViz = shared.Take(3).ToArray();

            // In confusable mode the verdict and both usage strings stay "", so the entry relies
            // on the spelling spans, part of speech and hook.
            if (normalizedMode == "similar")
            {
                // 易混模式仍保持原来的字母、词性和主义对比风格。
            }
            else
            {
                // A curated pair from WordSynonymBank takes precedence over the heuristic verdict.
                // Its wording comes directly from the pair's difference axis and the two usage
                // directions.
                var curatedPair = WordSynonymBank.FindPair(targetWord, candWord);
                if (curatedPair is not null)
                {
                    var pair = curatedPair.Value;
                    sharedViz = new[] { pair.Group.SharedMeaning };
                    usageTarget = pair.Target.UsageDirection;
                    usageCand = pair.Candidate.UsageDirection;
                    distinct =
                        $"两者都含「{pair.Group.SharedMeaning}」之意，区别在于{pair.Group.DifferenceAxis}：{targetWord} {pair.Target.UsageDirection}；"
                        + $"而 {candWord} {pair.Candidate.UsageDirection}。";
                }
                else
                {
                    // The candidate's register is needed only for the heuristic verdict, so it is
                    // computed just in this branch.
                    var candReg = DescribeRegister(candEntry, dictionary.FrequencyRank(candWord));
                    (distinct, usageTarget, usageCand) =
                        BuildSynonymUsageVerdict(
                            targetWord, targetPos, targetPosGroup, targetAllGroups, targetCore, uniqueTargetViz, targetRegister,
                            candWord, candPos, candPosGroup, candPosAll, candCore, uniqueCandViz, candReg,
                            shared);
                }
            }

            // The arguments are positional, so their order must match the WordContrastEntry
            // constructor. The target's phrases are repeated in each entry next to the candidate's
            // own.
            result.Add(new WordContrastEntry(
                candWord,
                candPhonetic,
                candPos,
                candPosLabels,
                CompactMeaning(candMeaning),
                candCore,
                sharedViz,
                uniqueTargetViz,
                uniqueCandViz,
                posSummary,
                distinct,
                pairIdentical,
                pairSpelling,
                pairCandSpelling,
                phrases,
                candPhrases,
                candMnemonic,
                hook,
                usageTarget,
                usageCand));
        }

        // The result list keeps candidate order, so a focus word placed first stays first in the
        // report.
        return new WordContrastReport(normalizedMode, targetWord, targetPhonetic, targetPos, CompactMeaning(targetMeaning), targetCore, targetMnemonic, phrases, result, "", memoryHook, null);
    }

    /// <summary>
    /// Only a's group is consulted, so the result is non-null only when that group also lists b. A
    /// group that contains both words but is found only through b is not returned.
    /// </summary>
    private static ConfusionGroup? FindSharedConfusionGroup(string a, string b)
    {
        var group = WordConfusionBank.FindGroup(a);
        if (group is null || !group.Members.Any(m => m.Word.Equals(b, StringComparison.OrdinalIgnoreCase)))
            return null;
        return group;
    }

    /// <summary>易混/近义对比共用的"记忆钩子"。整合分组钩子、本站助记、词缀词根拆分和主义。</summary>
    private static string BuildMemoryHook(string word, string coreSense, string primaryPos, string? localMnemonic, ConfusionGroup? group)
    {
        // The hook is chosen in this order: the word's member hook in the given group, then a
        // bank-wide hook, then the local mnemonic, then a prefix split, then a suffix split, then
        // the part of speech plus the core sense. If all of these are empty it returns "".
        var groupHook = group?.Members.FirstOrDefault(m => m.Word.Equals(word, StringComparison.OrdinalIgnoreCase));
        if (groupHook is null)
            groupHook = WordConfusionBank.FindHook(word);

        if (groupHook is not null && !string.IsNullOrWhiteSpace(groupHook.Hook))
            return groupHook.Hook;

        if (!string.IsNullOrWhiteSpace(localMnemonic))
            return localMnemonic;

        var lower = word.ToLowerInvariant();
        // The first matching prefix in table order wins, and at least three letters must remain
        // after it. For example, "transport" (9 letters, "trans" 5) gives "trans-（跨越、转移）+ port →
        // core", while "unit" is too short for "un".
        foreach (var (prefix, meaning) in CommonPrefixes)
        {
            if (lower.Length >= prefix.Length + 3 && lower.StartsWith(prefix, StringComparison.Ordinal))
            {
                var rest = lower.Substring(prefix.Length);
                return $"{prefix}-（{meaning}）+ {rest} → {coreSense}";
            }
        }
        // This applies the same rule at the end of the word. For example, "happiness" (9 letters,
        // "ness" 4) gives the stem "happi" and "happi + -ness（抽象性质（名词））→ core".
        foreach (var (suffix, meaning) in CommonSuffixes)
        {
            if (lower.Length >= suffix.Length + 3 && lower.EndsWith(suffix, StringComparison.Ordinal))
            {
                var stem = lower[..^suffix.Length];
                return $"{stem} + -{suffix}（{meaning}）→ {coreSense}";
            }
        }
        // This is reached only when no affix fits; the raw primary label is followed by a space
        // before the core sense.
        var posPrefix = primaryPos.Length > 0 ? primaryPos + " " : "";
        if (!string.IsNullOrWhiteSpace(coreSense))
            return posPrefix + coreSense;
        return "";
    }

    /// <summary>
    /// Returns "" when either bucket is unknown. Otherwise it reports one of three cases: the same
    /// bucket, different primary buckets that appear among each other's rows, or fully different
    /// parts of speech.
    /// </summary>
    private static string BuildPosSummary(
        string targetWord, string? targetPos, string targetGroup, HashSet<string> targetAll,
        string candWord, string? candPos, string candGroup, HashSet<string> candAll)
    {
        if (targetGroup.Length == 0 || candGroup.Length == 0) return "";

        var targetName = PosName(targetGroup);
        var candName = PosName(candGroup);

        if (targetGroup == candGroup)
            return $"同为{targetName}（{targetPos}）";

        if (candAll.Contains(targetGroup) || targetAll.Contains(candGroup))
            return $"主词性不同：{targetWord} 主作{targetName}，{candWord} 主作{candName}";

        return $"词性不同：{targetName}（{targetPos}） vs {candName}（{candPos}）";
    }

    /// <summary>
    /// Level 1 is everyday high-frequency, 2 is neutral or common, and 3 is formal or advanced.
    /// Only a difference in Level affects the synonym verdict.
    /// </summary>
    private readonly record struct RegisterProfile(string Label, int Level);

    /// <summary>
    /// Rules are checked in order and the first hit wins. A tag containing zk or gk, or a rank of
    /// at most 2500, gives level 1. A cet4 tag, oxford "1" or a rank of at most 7500 gives level 2.
    /// For example, rank 10000 with no tags gives "常见书面表达" at level 2, and rank 20000 gives level
    /// 3.
    /// </summary>
    private static RegisterProfile DescribeRegister(DictionaryEntry? entry, int frequencyRank)
    {
        if (entry is null) return new RegisterProfile("常用表达", 2);
        var tag = (entry.tag ?? "").ToLowerInvariant();
        if (tag.Contains("zk") || tag.Contains("gk") || frequencyRank <= 2500)
            return new RegisterProfile("日常高频通用词", 1);
        if (tag.Contains("cet4") || entry.oxford == "1" || frequencyRank <= 7500)
            return new RegisterProfile("常用中性表达", 2);
        if (tag.Contains("gre") || tag.Contains("toefl") || frequencyRank > 16000)
            return new RegisterProfile("书面/正式高阶词", 3);
        return new RegisterProfile("常见书面表达", 2);
    }

    /// <summary>
    /// The cases are tried in order, and each returns the explanation plus a short usage label per
    /// side. They are: known buckets with no cross overlap, two verbs that differ in transitivity,
    /// overlapping but different primary buckets, shared senses, and finally no shared senses.
    /// </summary>
    private static (string Distinct, string UsageTarget, string UsageCand) BuildSynonymUsageVerdict(
        string targetWord, string targetPos, string targetGroup, HashSet<string> targetAll,
        string targetCore, string[] targetUnique, RegisterProfile targetReg,
        string candWord, string candPos, string candGroup, HashSet<string> candAll,
        string candCore, string[] candUnique, RegisterProfile candReg,
        List<string> shared)
    {
        var targetName = PosName(targetGroup);
        var candName = PosName(candGroup);
        var sharedSummary = string.Join("、", shared.Take(2));

        // This is true when either word's primary bucket appears anywhere among the other's rows.
        // For example, n. against a word with v. and n. rows counts as the same part of speech.
        var haveSamePos = targetGroup.Length > 0 && candGroup.Length > 0 &&
                          (candAll.Contains(targetGroup) || targetAll.Contains(candGroup));

        // Reached only when both buckets are known and neither appears in the other's rows, so the
        // two words cannot fill the same slot in a sentence.
        if (targetGroup.Length > 0 && candGroup.Length > 0 && !haveSamePos)
        {
            var lead = shared.Count > 0
                ? "两者都含「" + sharedSummary + "」之意，但词性与句法用法不同："
                : "两者语义相近但词性与句法位置不同：";

            // Six ordered bucket pairs get grammar-specific wording; any other pairing uses the
            // generic labels built from PosName and the raw labels.
            var (tlabel, clabel, explain) = targetGroup switch
            {
                "prep" when candGroup == "v" => (
                    "介词，后接名词或动名词短语，不能单独作谓语",
                    "动词，在句中直接作谓语接宾语",
                    targetWord + " 是介词，后接名词/代词短语；" + candWord + " 是动词，直接作谓语，句中不可直接互换。"),
                "v" when candGroup == "prep" => (
                    "动词，在句中直接作谓语",
                    "介词，引导介词短语，不能作谓语",
                    targetWord + " 是动词，在句中作谓语；" + candWord + " 是介词，引导介词短语，不可直接互换。"),
                "prep" when candGroup == "conj" => (
                    "介词，后接名词或动名词短语",
                    "连词，后接完整主谓从句",
                    targetWord + " 是介词，后接名词短语；" + candWord + " 是连词，后接完整从句。"),
                "conj" when candGroup == "prep" => (
                    "连词，后接完整主谓从句",
                    "介词，后接名词或动名词短语",
                    targetWord + " 是连词，后接完整从句；" + candWord + " 是介词，后接名词短语。"),
                "v" when candGroup == "n" => (
                    "动词，直接表达「" + targetCore + "」动作",
                    "名词，常作主语、宾语或与介词搭配",
                    targetWord + " 为动词，表达具体动作；" + candWord + " 为名词，常作主语、宾语或介词宾语。"),
                "n" when candGroup == "v" => (
                    "名词，常作主语或宾语指称「" + targetCore + "」",
                    "动词，在句中直接作谓语动作",
                    targetWord + " 为名词，用于指称概念；" + candWord + " 为动词，在句中直接作谓语。"),
                _ => (
                    targetName + "（" + targetPos + "），用于表达「" + targetCore + "」",
                    candName + "（" + candPos + "），用于表达「" + candCore + "」",
                    targetWord + " 为" + targetName + "，" + candWord + " 为" + candName + "，在句中充当的语法成分不同。")
            };

            return (lead + explain, tlabel, clabel);
        }

        // Transitivity comes only from the raw primary label prefix. A plain "v." counts as
        // neither vt nor vi, so that pair falls through to the later cases.
        var bothVerbs = targetGroup == "v" && candGroup == "v";
        var targetTransitive = targetPos.StartsWith("vt", StringComparison.OrdinalIgnoreCase);
        var targetIntrans = targetPos.StartsWith("vi", StringComparison.OrdinalIgnoreCase);
        var candTransitive = candPos.StartsWith("vt", StringComparison.OrdinalIgnoreCase);
        var candIntrans = candPos.StartsWith("vi", StringComparison.OrdinalIgnoreCase);

        // Requires one transitive and one intransitive verb. Two vt. or two vi. words continue to
        // the shared-sense cases.
        if (bothVerbs && ((targetTransitive && candIntrans) || (targetIntrans && candTransitive)))
        {
            var targetCompact = targetTransitive ? "及物动词（vt.），可直接接宾语；" + targetReg.Label : "不及物动词（vi.），接对象时通常需配介词；" + targetReg.Label;
            var candCompact   = candTransitive   ? "及物动词（vt.），可直接接宾语；" + candReg.Label : "不及物动词（vi.），接对象时通常需配介词；" + candReg.Label;

            var lead = shared.Count > 0
                ? "两者同为动词且都含「" + sharedSummary + "」之意，但及物性与用法不同："
                : "两者同为动词，但及物性与句式搭配不同：";

            var explain = targetTransitive
                ? $"{lead}{targetWord} 主作及物动词可直接接宾语；{candWord} 主作不及物动词，接对象时通常需搭配介词。"
                : $"{lead}{targetWord} 主作不及物动词，接对象时常需配介词；{candWord} 主作及物动词，可直接接宾语。";

            return (explain, targetCompact, candCompact);
        }

        // Because the non-overlapping case has already returned, the buckets here differ yet each
        // word has the other's part of speech in some row.
        if (targetGroup != candGroup && targetGroup.Length > 0 && candGroup.Length > 0)
        {
            var lead = shared.Count > 0
                ? "两者都涉及「" + sharedSummary + "」，但主要词性与用法方向不同："
                : "两者词性侧重不同：";
            // Each side lists up to two of its unique senses as extensions; a side with none gets
            // no extension clause.
            var tUnique = targetUnique.Length > 0 ? "；也延伸至「" + string.Join("、", targetUnique.Take(2)) + "」" : "";
            var cUnique = candUnique.Length > 0 ? "；也延伸至「" + string.Join("、", candUnique.Take(2)) + "」" : "";
            var targetCompact = $"主作{targetName}（{targetPos}），{targetReg.Label}{tUnique}";
            var candCompact = $"主作{candName}（{candPos}），{candReg.Label}{cUnique}";

            var explain = $"{lead}{targetWord} 主作{targetName}（{targetCore}），"
                + $"而 {candWord} 更常作{candName}（{candCore}），使用时需注意句法角色与主从语义。";

            return (explain, targetCompact, candCompact);
        }

        // From here on the buckets are equal or at least one of them is unknown, so the remaining
        // wording depends on register and senses.
        var regDiff = targetReg.Level != candReg.Level;
        // The shared-sense branch has three outcomes: a register difference wins first, then any
        // unique senses, and otherwise the words are only told apart through collocations and
        // context.
        if (shared.Count > 0)
        {
            var tExtra = targetUnique.Length > 0 ? "还可延伸表达「" + string.Join("、", targetUnique.Take(2)) + "」" : "";
            var cExtra = candUnique.Length > 0 ? "还可延伸表达「" + string.Join("、", candUnique.Take(2)) + "」" : "";
            var targetCompact = targetReg.Label + (tExtra.Length > 0 ? "，" + tExtra : "，侧重「" + sharedSummary + "」");
            var candCompact = candReg.Label + (cExtra.Length > 0 ? "，" + cExtra : "，侧重「" + sharedSummary + "」");

            if (regDiff)
            {
                var explain = $"两者同为{targetName}且都含「{sharedSummary}」之意，区别主要在语域与延伸方向："
                    + $"{targetWord} 偏{targetReg.Label}" + (tExtra.Length > 0 ? "（" + tExtra + "）" : "") + "；"
                    + candWord + " 偏" + candReg.Label + (cExtra.Length > 0 ? "（" + cExtra + "）" : "") + "。";
                return (explain, targetCompact, candCompact);
            }

            // This is reached with equal register levels. A side without unique senses is
            // described as focused on the shared meaning instead.
            if (targetUnique.Length > 0 || candUnique.Length > 0)
            {
                var tPart = targetUnique.Length > 0 ? "兼有「" + string.Join("、", targetUnique.Take(2)) + "」方向" : "语义更聚焦于「" + sharedSummary + "」";
                var cPart = candUnique.Length > 0 ? "兼有「" + string.Join("、", candUnique.Take(2)) + "」方向" : "语义更聚焦于「" + sharedSummary + "」";
                var explain = $"两者同为{targetName}，核心均表达「{sharedSummary}」，但语义延伸方向不同："
                    + $"{targetWord} {tPart}；{candWord} {cPart}，可结合下方固定搭配选用。";
                return (explain, targetCompact, candCompact);
            }

            var sameExplain = $"两者同为{targetName}，核心含义均指向「{sharedSummary}」，语域相近，"
                + $"可结合下方常见搭配与上下文语境区分习惯用法。";
            return (sameExplain, targetCompact, candCompact);
        }

        // With no shared senses only the core senses are compared, and the register labels prefix
        // each side's usage text.
        var targetCoreCompact = targetReg.Label + "，核心义为「" + targetCore + "」";
        var candCoreCompact = candReg.Label + "，核心义为「" + candCore + "」";
        var diffExplain = $"{targetWord}（{targetCore}）与 {candWord}（{candCore}）在具体语境、修辞引申或搭配方向上有所不同，"
            + "注意避免直接互换。";
        return (diffExplain, targetCoreCompact, candCoreCompact);
    }

    /// <summary>
    /// Tries the curated highlight parts of the shared group first, then falls back to a generic
    /// longest-common-prefix/suffix split. The third tuple element is always "".
    /// </summary>
    public static (LetterSpan[] First, LetterSpan[] Second, string Identical) BuildPairwiseSpellingComparison(
        string target,
        string candidate,
        ConfusionGroup? sharedGroup = null)
    {
        if (sharedGroup is not null)
        {
            var targetHook = sharedGroup.Members.FirstOrDefault(m => m.Word.Equals(target, StringComparison.OrdinalIgnoreCase));
            var candHook = sharedGroup.Members.FirstOrDefault(m => m.Word.Equals(candidate, StringComparison.OrdinalIgnoreCase));
            var tPart = targetHook?.HighlightPart;
            var cPart = candHook?.HighlightPart;

            // Both curated parts must be non-empty and differ case-insensitively; otherwise the
            // generic split is used.
            if (tPart is { Length: > 0 } && cPart is { Length: > 0 }
                && !tPart.Equals(cPart, StringComparison.OrdinalIgnoreCase))
            {
                // The shared prefix is measured case-insensitively. It lets BuildCuratedSpan
                // search for each part after the shared stem.
                var commonPrefix = CommonPrefixLen(target, candidate);
                var first = BuildCuratedSpan(target, tPart, commonPrefix);
                var second = BuildCuratedSpan(candidate, cPart, commonPrefix);
                // The curated spans are kept only when everything outside the highlight matches on
                // both sides. For example, "principal"/"principle" with parts "al"/"le" give
                // "princip|" on both sides, which is accepted.
                if (first is not null && second is not null && UnhighlightedContextMatches(first, second))
                    return (first, second, "");
            }
        }

        // 易混词：准确摘出词根（共有的前缀）+ 差异区域 + 共有的后缀
        var a = target.ToLowerInvariant();
        var b = candidate.ToLowerInvariant();

        // The prefix and suffix are found on lowercase copies, but the spans below are cut from
        // the original strings, so the displayed casing is preserved.
        var prefix = 0;
        while (prefix < a.Length && prefix < b.Length && a[prefix] == b[prefix])
            prefix++;

        var suffix = 0;
        // The suffix is limited to what is left after the prefix, so the two never overlap. For
        // example, "affect"/"effect" gives prefix 0 and suffix 5, which leaves "a" against "e".
        while (suffix < a.Length - prefix && suffix < b.Length - prefix
               && a[a.Length - 1 - suffix] == b[b.Length - 1 - suffix])
            suffix++;

        // One difference can be empty. For example, "our"/"hour" gives "" against "h", so that
        // side gets no highlighted span.
        var tDiff = target.Substring(prefix, target.Length - prefix - suffix);
        var cDiff = candidate.Substring(prefix, candidate.Length - prefix - suffix);

        // Each side has at most three spans: prefix, difference and suffix. Two identical words
        // give one unhighlighted prefix span each.
        var firstSpans = new List<LetterSpan>(3);
        var secondSpans = new List<LetterSpan>(3);

        if (prefix > 0)
        {
            firstSpans.Add(new LetterSpan(target.Substring(0, prefix), false));
            secondSpans.Add(new LetterSpan(candidate.Substring(0, prefix), false));
        }
        if (tDiff.Length > 0)
            firstSpans.Add(new LetterSpan(tDiff, true));
        if (cDiff.Length > 0)
            secondSpans.Add(new LetterSpan(cDiff, true));
        if (suffix > 0)
        {
            firstSpans.Add(new LetterSpan(target.Substring(target.Length - suffix), false));
            secondSpans.Add(new LetterSpan(candidate.Substring(candidate.Length - suffix), false));
        }

        return (firstSpans.ToArray(), secondSpans.ToArray(), "");
    }

    /// <summary>
    /// 两侧去掉高亮后的上下文必须逐字一致，差异才只落在高亮处。
    /// </summary>
    private static bool UnhighlightedContextMatches(LetterSpan[] first, LetterSpan[] second)
    {
        // Each highlighted span collapses to "|", so the comparison sees only the plain text and
        // where the highlight sits. "|ffect" matches for "affect"/"effect" with parts "a"/"e".
        static string ContextOf(LetterSpan[] spans)
            => string.Concat(spans.Select(s => s.Highlight ? "|" : s.Text.ToLowerInvariant()));

        if (!string.Equals(ContextOf(first), ContextOf(second), StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// Compares characters case-insensitively and stops at the shorter word's length.
    /// </summary>
    private static int CommonPrefixLen(string a, string b)
    {
        var max = Math.Min(a.Length, b.Length);
        var i = 0;
        while (i < max && char.ToLowerInvariant(a[i]) == char.ToLowerInvariant(b[i])) i++;
        return i;
    }

    /// <summary>从 part 在 word 中的位置切出两段富文本；返回 null 表示无法干净切分。</summary>
    private static LetterSpan[]? BuildCuratedSpan(string word, string part, int commonPrefix)
    {
        // A part as long as the word would leave nothing unhighlighted, so it is rejected.
        if (part.Length >= word.Length) return null;
        // The search skips the shared stem only when it is at least 2 characters and shorter than
        // the word. If nothing is found after the stem, the search is retried from the start.
        var searchStart = commonPrefix >= 2 && commonPrefix < word.Length ? commonPrefix : 0;
        var at = word.IndexOf(part, searchStart, StringComparison.OrdinalIgnoreCase);
        if (at < 0 && searchStart > 0) at = word.IndexOf(part, 0, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;

        var spans = new List<LetterSpan>(3);
        // The result always has one highlighted span, plus an unhighlighted span before and after
        // it when text exists there.
        if (at > 0) spans.Add(new LetterSpan(word.Substring(0, at), false));
        spans.Add(new LetterSpan(word.Substring(at, part.Length), true));
        var end = at + part.Length;
        if (end < word.Length) spans.Add(new LetterSpan(word.Substring(end), false));
        return spans.ToArray();
    }

    private static string? ReadMnemonicSummary(MnemonicStore? mnemonics, string word, string? accountKey)
    {
        if (mnemonics is null) return null;
        // Only the first mnemonic returned for the word and account is used.
        var text = mnemonics.Get(word, accountKey).FirstOrDefault()?.Text;
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Only the first non-empty trimmed line is kept.
        var firstLine = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault()
            ?? text.Trim();
        // Whitespace runs are collapsed to one space. Text over 110 characters is cut to 107 plus
        // "…", which gives 108 characters.
        var compact = Regex.Replace(firstLine, @"\s+", " ");
        return compact.Length > 110 ? compact[..107] + "…" : compact;
    }

    private static string FormatPhonetic(string? phonetic)
    {
        if (string.IsNullOrWhiteSpace(phonetic)) return "";
        // Trim('/') removes any run of slashes at either end before one pair is added back. For
        // example, " /ə'fekt/ " becomes "/ə'fekt/".
        var cleaned = phonetic.Trim().Trim('/');
        return $"/{cleaned}/";
    }

    /// <summary>展示用释义：单行，只取前两义，过长截断。</summary>
    private static string CompactMeaning(string? displayMeaning)
    {
        if (string.IsNullOrWhiteSpace(displayMeaning)) return "";
        // Line endings are normalized first, so a lone '\r' also separates senses.
        var lines = displayMeaning
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var joined = string.Join("；", lines.Take(2));
        // Beyond 76 characters the text is cut to 74, trailing separators are trimmed, and "…" is
        // appended.
        return joined.Length > 76 ? joined[..74].TrimEnd('；', '，', '、', ' ') + "…" : joined;
    }

    /// <summary>
    /// 主义概括：取首行释义正文(去掉词性前缀)，按逗号/分号拆成短片段，
    /// 跳过 [xx] 开头的「义项提示」(如 [医] 医学、[古] 古汉语、[喻] 比喻义)，
    /// 取前 3 个干净短释，用「、」拼接。目的是让面板直接展示每个词的「主义」。
    /// </summary>
    private static string BriefPrimarySense(string? displayMeaning)
    {
        if (string.IsNullOrWhiteSpace(displayMeaning)) return "";
        var firstLine = displayMeaning
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "";
        var (_, sense) = DictionaryEntry.SplitDisplaySense(firstLine);
        // When SplitDisplaySense finds no sense body, the whole first line is used, including any
        // label.
        var stripped = sense.Length > 0 ? sense : firstLine;
        var pieces = stripped.Split(new[] { '；', ';', '，', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var semantic = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var piece in pieces)
        {
            // A piece that starts with a domain tag is skipped entirely; other bracketed notes are
            // only removed from inside the piece.
            if (DomainTagPrefixPattern().IsMatch(piece)) continue;
            var value = AnnotationPattern().Replace(piece, "").Trim();
            if (value.Length == 0) continue;
            if (!seen.Add(value)) continue;
            semantic.Add(value);
            if (semantic.Count >= 3) break;
        }
        // If every piece was filtered out, the whole body with annotations removed is used instead
        // of an empty string.
        var brief = semantic.Count > 0 ? string.Join("、", semantic) : AnnotationPattern().Replace(stripped, "").Trim();
        // The result is cut at 24 characters plus "…" when it is longer than 26.
        return brief.Length > 26 ? brief[..24].TrimEnd('、', '，', '；', ' ') + "…" : brief;
    }

    /// <summary>主词性原始标签: 取首行词性前缀(如 "n."/"vt."/"v.&adj.")。</summary>
    private static string ExtractPrimaryPos(string? displayMeaning)
    {
        if (string.IsNullOrWhiteSpace(displayMeaning)) return "";
        var firstLine = displayMeaning
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "";
        // Only the first line is read, so an entry whose first row has no label yields "".
        var (pos, _) = DictionaryEntry.SplitDisplaySense(firstLine);
        return pos.Trim();
    }

    /// <summary>按出现顺序取出所有词性标签(vt./vi./n./v. 等)，去重。</summary>
    private static string[] ExtractAllPosLabels(string? displayMeaning)
    {
        if (string.IsNullOrWhiteSpace(displayMeaning)) return Array.Empty<string>();
        // Each label is trimmed and empty labels are dropped. Duplicates are compared
        // case-insensitively, and the first occurrence order is kept.
        return displayMeaning
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => DictionaryEntry.SplitDisplaySense(line).Pos.Trim())
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>归一化词性词义集合 — 一词常分多行(n/v 各一行)，逐行聚合。</summary>
    private static HashSet<string> ExtractAllPosGroups(string? displayMeaning)
    {
        var groups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in ExtractAllPosLabels(displayMeaning))
        {
            var group = NormalizePosBucket(raw);
            // Labels that do not map to a bucket, such as pronouns or numerals, are left out of
            // the set.
            if (group.Length > 0) groups.Add(group);
        }
        return groups;
    }

    /// <summary>归一化: vt./vi./v. → "v", 其它各词性用单词根表示。</summary>
    private static string NormalizePosBucket(string pos)
    {
        // The first matching test wins. For example, "vt." and "v.&adj." both become "v", "ad."
        // becomes "adv", and a bare "v" without a dot or "pron." becomes "".
        var p = pos.ToLowerInvariant();
        if (p.StartsWith("prep")) return "prep";
        if (p.StartsWith("conj")) return "conj";
        if (p.StartsWith("vt") || p.StartsWith("vi") || p.StartsWith("v.")) return "v";
        if (p.StartsWith("adj") || p.StartsWith("a.")) return "adj";
        if (p.StartsWith("adv") || p.StartsWith("ad.")) return "adv";
        if (p.StartsWith("n.")) return "n";
        return "";
    }

    /// <summary>
    /// Unknown or empty buckets give "", which leaves empty slots in the sentences that embed it.
    /// </summary>
    private static string PosName(string group) => group switch
    {
        "v" => "动词",
        "n" => "名词",
        "adj" => "形容词",
        "adv" => "副词",
        "prep" => "介词",
        "conj" => "连词",
        _ => "",
    };

    /// <summary>抽取所有「中文义项」（逗号/分号/顿号/斜杠分隔），可选先按词性 bucket 过滤。</summary>
    private static string[] ExtractSenseTokens(string? displayMeaning, string? posGroupFilter)
    {
        if (string.IsNullOrWhiteSpace(displayMeaning)) return Array.Empty<string>();
        var tokens = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in displayMeaning.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var (pos, sense) = DictionaryEntry.SplitDisplaySense(raw);
            // Rows whose label does not normalize pass the filter, so unlabeled continuation lines
            // still contribute senses.
            if (!string.IsNullOrEmpty(posGroupFilter))
            {
                var rowGroup = NormalizePosBucket(pos);
                if (rowGroup.Length > 0 && rowGroup != posGroupFilter) continue;
            }
            var body = sense.Length > 0 ? sense : raw;
            // Splitting also on '、' and '/' yields finer tokens than BriefPrimarySense.
            foreach (var piece in body.Split(new[] { '，', ',', '；', ';', '、', '/' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (DomainTagPrefixPattern().IsMatch(piece)) continue;
                var cleaned = AnnotationPattern().Replace(piece, "").Trim();
                // A trailing 的 or 地 is removed only from tokens longer than two characters. For
                // example, "重要的" becomes "重要", while "快的" stays whole.
                if (cleaned.Length > 2)
                {
                    if (cleaned.EndsWith('的') || cleaned.EndsWith('地')) cleaned = cleaned[..^1];
                }
                // Tokens shorter than two characters, or with no character in U+4E00–U+9FFF, are
                // dropped. This removes stray English and single characters.
                if (cleaned.Length < 2) continue;
                if (!ChineseCharPattern().IsMatch(cleaned)) continue;
                if (!seen.Add(cleaned)) continue;
                tokens.Add(cleaned);
                // The cap of 8 applies across all rows, so later rows may contribute nothing.
                if (tokens.Count >= 8) return tokens.ToArray();
            }
        }
        return tokens.ToArray();
    }

    /// <summary>
    /// Substring matching applies only when the shared item has at least two characters, so
    /// overlaps such as "重要" and "重要性" count as covered.
    /// </summary>
    private static bool IsCoveredByShared(string token, List<string> shared)
        => shared.Any(s => s == token || (s.Length >= 2 && (token.Contains(s, StringComparison.Ordinal) || s.Contains(token, StringComparison.Ordinal))));

    /// <summary>
    /// Every target token is compared with every candidate token, and the tokens are capped at 8 by
    /// ExtractSenseTokens. Exact matches keep the token, and containment keeps the shorter one. For
    /// example, "重要性" and "重要" share "重要". Duplicates are skipped, and the order follows the
    /// target's tokens.
    /// </summary>
    private static List<string> FindSharedSenses(string[] targetSenses, string[] candSenses)
    {
        var shared = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in targetSenses)
        {
            foreach (var b in candSenses)
            {
                if (a == b && seen.Add(a)) { shared.Add(a); continue; }
                if (a.Length >= 2 && b.Length >= 2)
                {
                    if (a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal))
                    {
                        var shortest = a.Length <= b.Length ? a : b;
                        if (seen.Add(shortest)) shared.Add(shortest);
                    }
                }
            }
        }
        return shared;
    }

    /// <summary>
    /// Matching uses array order. Longer entries that overlap shorter ones come first, such as
    /// "counter" before "con", "inter" and "intro" before "in", and "uni" before "un".
    /// </summary>
    private static readonly (string Prefix, string Meaning)[] CommonPrefixes =
    {
        ("counter", "相反、对抗"),
        ("inter", "在…之间、相互"),
        ("super", "超、在上面"),
        ("trans", "跨越、转移"),
        ("under", "在下面、不足"),
        ("over", "过度、在上面"),
        ("intro", "向内、进入"),
        ("micro", "微小"),
        ("multi", "多"),
        ("anti", "反对、抗"),
        ("auto", "自动、自己"),
        ("fore", "在前、预先"),
        ("post", "在后"),
        ("semi", "半"),
        ("tele", "远距离"),
        ("com", "共同、一起"),
        ("con", "共同、一起"),
        ("dis", "分开、否定"),
        ("mis", "错误"),
        ("non", "非、不"),
        ("out", "向外、超过"),
        ("per", "贯穿、彻底"),
        ("pre", "预先、在前"),
        ("pro", "向前、支持"),
        ("sub", "在下面、次级"),
        ("sur", "超过、在上面"),
        ("sym", "共同、相同"),
        ("syn", "共同、相同"),
        ("uni", "单一"),
        ("ab", "离开、偏离"),
        ("ad", "朝向、加强"),
        ("de", "向下、去除"),
        ("en", "使成为"),
        ("ex", "向外、出"),
        ("im", "向内/否定"),
        ("in", "向内/否定"),
        ("ob", "迎面、反对"),
        ("re", "再次、回"),
        ("un", "否定、打开"),
    };

    /// <summary>
    /// Longer endings precede the shorter ones they contain, such as "ation" before "tion", "ious"
    /// and "eous" before "ous", and "ical" and "tic" before "ic".
    /// </summary>
    private static readonly (string Suffix, string Meaning)[] CommonSuffixes =
    {
        ("ation", "动作或结果（名词）"),
        ("ition", "状态或过程（名词）"),
        ("ology", "…学、研究"),
        ("ship", "身份、关系或状态"),
        ("ment", "行为或产物（名词）"),
        ("ness", "抽象性质（名词）"),
        ("tion", "动作、状态或场所"),
        ("sion", "动作或状态"),
        ("ture", "状态、结果或形象"),
        ("ance", "性质或状态"),
        ("ence", "性质或状态"),
        ("ical", "与…相关的（形容词）"),
        ("able", "能够/值得…的"),
        ("ible", "能够…的"),
        ("less", "无、缺乏…的"),
        ("tive", "具有…倾向的"),
        ("eous", "充满…性质的"),
        ("ious", "充满…的"),
        ("ize", "使…化（动词）"),
        ("ise", "使…化（动词）"),
        ("ify", "使成为…（动词）"),
        ("ful", "充满…的"),
        ("ous", "充满…的"),
        ("ive", "具有…性质的"),
        ("ary", "相关属性/场所"),
        ("ery", "场所/集合/性质"),
        ("ory", "场所/属性"),
        ("ist", "从事…的人"),
        ("ism", "主义、现象"),
        ("ity", "性质、状态"),
        ("tic", "…的、属于…的"),
        ("ic", "…的、相关的"),
        ("al", "…的（形容词）"),
        ("ed", "感到/已…的"),
        ("er", "做…的人或物"),
        ("or", "做…的人或物"),
        ("ly", "…地（副词）"),
        ("y", "多…的、有…特征的"),
    };

    /// <summary>
    /// Matches a single CJK Unified Ideograph from the basic block, U+4E00–U+9FFF.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[\u4E00-\u9FFF]", RegexOptions.CultureInvariant)]
    private static partial Regex ChineseCharPattern();

    /// <summary>
    /// Matches one non-nested bracketed note in ASCII or fullwidth square brackets, 【】, or ASCII or
    /// fullwidth parentheses. It is removed wherever it appears.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\[[^\]]*\]|［[^］]*］|【[^】]*】|\([^)]*\)|（[^）]*）", RegexOptions.CultureInvariant)]
    private static partial Regex AnnotationPattern();

    /// <summary>开头的义项域提示标签(如 [医]、［化］、【法】)，不参与主义判断。</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:［[^］]{1,6}］|\[[^\]]{1,6}\]|【[^】]{1,6}】)", RegexOptions.CultureInvariant)]
    private static partial Regex DomainTagPrefixPattern();
}
