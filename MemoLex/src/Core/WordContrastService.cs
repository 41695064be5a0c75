/*
 * Immutable records for word comparison data: a report on one target word holds a list of entries,
 * each contrasting a candidate word with that target, with text split into spans flagged for
 * highlighting.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace MemoLex.Core;

/// <summary>
/// One piece of text with a flag saying whether it should stand out.
/// </summary>
public sealed record LetterSpan(string Text, bool Highlight);

/// <summary>
/// MemoryHook and the two usage notes default to empty strings, not null, so callers may leave them
/// out.
/// </summary>
public sealed record WordContrastEntry(
    string Word,
    string Phonetic,
    string PrimaryPos,
    string[] AllPos,
    string Meaning,
    string CoreSense,
    string[] SharedSenses,
    string[] TargetUniqueSenses,
    string[] CandidateUniqueSenses,
    string PosSummary,
    string Verdict,
    string SpellingDiffSummary,
    LetterSpan[] TargetSpans,
    LetterSpan[] CandidateSpans,
    string[] TargetPhrases,
    string[] CandidatePhrases,
    string CandidateMnemonic,
    string MemoryHook = "",
    string TargetUsageNote = "",
    string CandidateUsageNote = "");

/// <summary>
/// GroupAnchor and TargetMemoryHook default to empty strings, but TargetOverviewSpans defaults to
/// null, so readers must check it before use.
/// </summary>
public sealed record WordContrastReport(
    string Mode,
    string TargetWord,
    string TargetPhonetic,
    string TargetPrimaryPos,
    string TargetMeaning,
    string TargetCoreSense,
    string TargetMnemonic,
    string[] TargetPhrases,
    IReadOnlyList<WordContrastEntry> Items,
    string GroupAnchor = "",
    string TargetMemoryHook = "",
    LetterSpan[]? TargetOverviewSpans = null);
