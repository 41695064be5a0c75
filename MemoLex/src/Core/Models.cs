/*
 * Immutable records grouping synonyms by shared meaning, with per-word usage notes.
 */
namespace MemoLex.Core;

// ─── Synonym Usage ───

public sealed record SynonymUsageNote(string Word, string UsageDirection, string RegisterTag = "");
/// <summary>
/// Record equality compares the params Members array by reference, not by contents.
/// </summary>
public sealed record SynonymUsageGroup(string SharedMeaning, string DifferenceAxis, params SynonymUsageNote[] Members);
