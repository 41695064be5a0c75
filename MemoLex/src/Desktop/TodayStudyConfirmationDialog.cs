using System.Windows;

namespace MemoLex.Desktop;

/// <summary>
/// Asks before words are sent to today's new words in the MaiMemo account. The text says what
/// can come back (TodayStudyStatus, TodayStudyBatch): words already planned or learned are not
/// added twice, and the phone shows the plan once it has synced.
/// </summary>
internal static class TodayStudyConfirmationDialog
{
    /// <summary>True only when the add button was clicked.</summary>
    internal static bool Confirm(Window owner, string word)
        => InputDialog.Confirm(owner, "添加到今日新学",
            $"将「{word}」添加到墨墨背单词的今日新学？\n已在计划中或已学过的单词不会重复添加；添加后请在墨墨 App 同步，即可在今日安排中看到。",
            "添加", "取消");

    /// <summary>True only when the add button was clicked.</summary>
    internal static bool ConfirmBatch(Window owner, int count)
        => InputDialog.Confirm(owner, "批量添加到今日新学",
            $"将所选 {count} 个单词添加到墨墨背单词的今日新学？\n已在计划中或已学过的单词会自动跳过，添加结果以墨墨返回为准；手机端同步后可查看今日安排。",
            "确认添加", "取消");
}
