/*
 * Defines records for stubborn-word lists, load progress, today's study results and candidates,
 * plus a study-add exception type. TodayStudyPlan derives pending counts from its items, then uses
 * its truncation and sync flags to decide whether the new-word shortfall can be computed.
 */
using System.Net.Http;

namespace MemoLex.Services;

public sealed record StubbornWord(
    string Id,
    string Spelling,
    DateTimeOffset? NextStudyDate);

public sealed record StubbornWordList(
    IReadOnlyList<StubbornWord> Words,
    int Total,
    bool Complete);

public readonly record struct StubbornLoadProgress(int Loaded, int Total);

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
        : base(message)
    {
    }
}

public sealed record TodayStudyPlan(
    string Day,
    int Target,
    int Finished,
    IReadOnlyList<TodayStudyItem> Items,
    bool NewTruncated = false,
    bool ReviewTruncated = false,
    bool SyncMismatch = false,
    int? PendingReviewTotal = null)
{
    public int PendingNewCount => Items.Count(item => item.IsNew && !item.IsFinished);

    public int PendingReviewCount => Items.Count(item => !item.IsNew && !item.IsFinished);

    /// <summary>
    /// Prefers the reported total only when it exceeds the listed items: 20 pending listed and a
    /// total of 35 give 35.
    /// </summary>
    public int EffectivePendingReviewCount =>
        PendingReviewTotal is int total && total > PendingReviewCount
            ? total
            : PendingReviewCount;

    public bool HasExactReviewCount =>
        !ReviewTruncated || PendingReviewTotal.HasValue;

    public bool IsTruncated => NewTruncated || ReviewTruncated;

    public int TotalKnownCount =>
        Finished + PendingNewCount + EffectivePendingReviewCount;

    /// <summary>
    /// A positive target with nothing finished or pending means the local data is out of step.
    /// </summary>
    public bool NeedsSync =>
        SyncMismatch || (Target > 0 && TotalKnownCount == 0);

    public int? NewWordsNeeded
    {
        get
        {
            if (Target <= 0 || NeedsSync)
            {
                return null;
            }

            // When lists are truncated, a shortfall may be miscounted, so no number is given.
            if ((NewTruncated || !HasExactReviewCount) && Target > TotalKnownCount)
            {
                return null;
            }

            // Target 50, Finished 10, 5 new and 20 review pending gives 15; overshoot clamps to 0.
            return Math.Max(0, Target - TotalKnownCount);
        }
    }
}

public sealed record TodayStudyCandidates(
    IReadOnlyList<Vocabulary> Words,
    int Excluded);
