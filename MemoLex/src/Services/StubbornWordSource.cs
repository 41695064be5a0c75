/*
 * Records holding a loaded stubborn-word list with its total and completeness, plus load-progress
 * counts.
 */
namespace MemoLex.Services;

public sealed record StubbornWord(string Id, string Spelling, DateTimeOffset? NextStudyDate);

public sealed record StubbornWordList(
    IReadOnlyList<StubbornWord> Words,
    int Total,
    bool Complete);

public readonly record struct StubbornLoadProgress(int Loaded, int Total);
