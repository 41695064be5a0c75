/*
 * Public enumeration of seven status values, numbered from zero in declaration order.
 */
using MemoLex.Core;
using System.Windows;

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
