/*
 * Immutable result records for morpheme analysis of English words: a MnemonicAnalysis holds
 * MnemonicBreakdown entries, and each breakdown holds its ordered MnemonicPart entries plus an
 * explanation. The constructors only assign their arguments and check nothing, so null lists or
 * strings are stored as given.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace MemoLex.Core
{
    /// <summary>
    /// 单条词素拆解结果 — 对应一个前缀/词根/后缀。
    /// </summary>
    public sealed record MnemonicPart
    {
        /// <summary>
        /// Role defaults to "词根" (root) and every other optional argument defaults to null, so a
        /// caller can pass just Form and Meaning.
        /// </summary>
        public MnemonicPart(string Form, string Meaning, string Role = "词根", IReadOnlyList<string>? Examples = null, string? FocusExplanation = null, string? BeginnerTip = null, string? GuideEntryId = null, string? VariantSummary = null, string? RoleHint = null)
        {
            // The parameters share the property names exactly, so the "this." prefix is what makes
            // each assignment target the property instead of the parameter.
            this.Form = Form;
            this.Meaning = Meaning;
            this.Role = Role;
            this.Examples = Examples;
            this.FocusExplanation = FocusExplanation;
            this.BeginnerTip = BeginnerTip;
            this.GuideEntryId = GuideEntryId;
            this.VariantSummary = VariantSummary;
            this.RoleHint = RoleHint;
        }

        /// <summary>词素拼写形态（如 "com"）。</summary>
        public string Form { get; init; }

        /// <summary>词素含义（如 "together"）。</summary>
        public string Meaning { get; init; }

        /// <summary>词素角色（默认 "词根"）。</summary>
        public string Role { get; init; }

        /// <summary>同族代表词（可选）。</summary>
        public IReadOnlyList<string>? Examples { get; init; }

        /// <summary>这一段最想特别提示的重点（可选）。比如 "un 在这里表示否定"。</summary>
        public string? FocusExplanation { get; init; }

        /// <summary>适合给新手的直观提示（可选）。比如 "看到 un + 常见词干，先往『没有/不』方向想一想"。</summary>
        public string? BeginnerTip { get; init; }

        /// <summary>词源/认知语法目录中命中的条目 id（可选）。</summary>
        public string? GuideEntryId { get; init; }

        /// <summary>词素变体摘要（如 "alt, altern"）。</summary>
        public string? VariantSummary { get; init; }

        /// <summary>角色推断提示（如 "origin 1"）。</summary>
        public string? RoleHint { get; init; }
    }

    /// <summary>
    /// 对一个完整英文单词的拆解结果。
    /// </summary>
    public sealed record MnemonicBreakdown
    {
        /// <summary>
        /// Word has no default and must be passed explicitly, even when it is null.
        /// </summary>
        public MnemonicBreakdown(IReadOnlyList<MnemonicPart> Parts, string Explanation, string? Word)
        {
            this.Parts = Parts;
            this.Explanation = Explanation;
            this.Word = Word;
        }

        /// <summary>按顺序排列的词素列表。</summary>
        public IReadOnlyList<MnemonicPart> Parts { get; init; }

        /// <summary>自然语言记忆钩子说明。</summary>
        public string Explanation { get; init; }

        /// <summary>原始英文单词。</summary>
        public string? Word { get; init; }
    }

    /// <summary>
    /// Top-level container pairing the word breakdowns with a separate RemainingText string; the
    /// constructor stores both unchanged.
    /// </summary>
    public sealed record MnemonicAnalysis
    {
        public MnemonicAnalysis(IReadOnlyList<MnemonicBreakdown> Breakdowns, string RemainingText)
        {
            this.Breakdowns = Breakdowns;
            this.RemainingText = RemainingText;
        }

        /// <summary>
        /// Record equality compares this list by reference, not by its items, so two analyses with
        /// equal but separate lists are not equal.
        /// </summary>
        public IReadOnlyList<MnemonicBreakdown> Breakdowns { get; init; }

        public string RemainingText { get; init; }
    }
}
