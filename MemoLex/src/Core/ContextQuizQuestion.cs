/*
 * Immutable record holding one fill-in-the-blank question: blanked and full sentence, the answer's
 * details, and its choices.
 */
using System.Collections.Generic;

namespace MemoLex.Core;

/// <summary>
/// Record equality compares Options by list reference, not by contents.
/// </summary>
public sealed record ContextQuizQuestion(
    string ItemId,
    string Word,
    string Source,
    string BlankedSentence,
    string FullSentence,
    string Translation,
    string AnswerDisplay,
    string AnswerBaseWord,
    string AnswerPhonetic,
    string AnswerMeaning,
    string MnemonicHint,
    string ExplanationSummary,
    IReadOnlyList<ContextQuizOption> Options);
