/*
 * Immutable records for today's study plan, its items, candidate words and add outcome.
 */
namespace MemoLex.Services;

public sealed record TodayStudyResult(
    TodayStudyStatus Status,
    int? AddedCount = null);

public sealed record TodayStudyItem(
    string Id,
    string Spelling,
    bool IsNew,
    bool IsFinished,
    bool Responded,
    int Order)
{
    public string Kind => IsNew ? "新学" : "复习";
}

internal sealed class StudyAddUncertainException : MaiMemoException
{
    public StudyAddUncertainException(string message)
        : base(message, null)
    {
    }
}

public sealed record TodayStudyPlan(
    string Day,
    int Target,
    int Finished,
    IReadOnlyList<TodayStudyItem> Items)
{
    /// <summary>
    /// Null when the target is not positive, the list is empty, Finished disagrees with the
    /// finished items, or 1000+ items still fall short; otherwise Target minus item count floored
    /// at zero, e.g. 20 and 15 give 5.
    /// </summary>
    public int? NewWordsNeeded =>
        Target <= 0 || Finished != Items.Count(item => item.IsFinished)
        || Items.Count >= 1000 && Target > Items.Count ||
        Items.Count <= 0
            ? null
            : Math.Max(0, Target - Items.Count);
}

public sealed record TodayStudyCandidates(
    IReadOnlyList<Vocabulary> Words,
    int Excluded);
