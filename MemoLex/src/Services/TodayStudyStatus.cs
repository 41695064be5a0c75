/*
 * Seven outcomes for today's study status; Added is zero, so it is the default.
 */
namespace MemoLex.Services;

public enum TodayStudyStatus
{
    Added,
    AlreadyToday,
    AlreadyLearned,
    NotAdded,
    PendingVerification,
    Planned,
    SyncRequired
}
