/*
 * Reports a batch add: null Added means unconfirmed, zero Eligible means nothing was addable,
 * otherwise Selected 10 with Added 7 reports 3 not added.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MemoLex.Services;

public sealed record TodayStudyBatch(int Selected, int Eligible, int? Added)
{
    public string Summary =>
        Added is null
            ? "添加结果待确认，请在墨墨背单词核对后再试"
            : Eligible != 0 && Added == Selected
                ? $"已提交 {Added} 个新词，手机端同步后可查看"
                : Eligible != 0
                    ? $"墨墨接收 {Added} 个新词，另有 {Selected - Added} 个未加入"
                    : "所选单词都已加入计划或已学过";
}
