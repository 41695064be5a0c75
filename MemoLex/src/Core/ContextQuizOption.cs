/*
 * Immutable record describing one answer choice in a context quiz, with its correctness flag.
 */
namespace MemoLex.Core;

public sealed record ContextQuizOption(
    string Label,
    string DisplayText,
    string BaseWord,
    string Phonetic,
    string Meaning,
    string DistractorKind,
    string Analysis,
    bool IsCorrect);
