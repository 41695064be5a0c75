/*
 * Helpers for the main window, grouped into a few kinds. Guard methods compare a version or word
 * captured when an async request started with the window's current fields, and check its
 * cancellation token, so late results can be dropped. Pure builders produce the study-plan
 * truncation notice, a blue drop shadow and a case-insensitive row filter. Small flows add a
 * hovered word to a bookmark target and restore the window before searching.
 */
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using FlowDirection = System.Windows.FlowDirection;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using DataFormats = System.Windows.DataFormats;
using Color = System.Windows.Media.Color;
using CornerRadius = System.Windows.CornerRadius;
using Orientation = System.Windows.Controls.Orientation;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;

namespace MemoLex;

public partial class MainWindow : Window
{
    /// <summary>默认全局快捷键（热键标识 → 功能名）。</summary>
    internal static IReadOnlyList<(int Id, string Key)> GlobalShortcuts { get; } =
    [
        (0x4D4C, "clipboard"),
        (0x4D4D, "search"),
        (0x4D4E, "screenshot"),
    ];

    /// <summary>
    /// One shared empty set that can be returned as an empty match set without allocating a new one
    /// each time.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptyMatches = new HashSet<string>();

    private void QueueAccountExpiryCheck()
    {
        // The expiry check is queued on the dispatcher rather than run inline, and the returned
        // operation is discarded, so the caller does not wait for it.
        _ = Dispatcher.InvokeAsync(CheckAccountExpiry);
    }

    /// <summary>
    /// A request counts as current only if its account version still equals _accountVersion and its
    /// token has not been cancelled.
    /// </summary>
    private bool IsAccountRequestCurrent(ref AccountRequest request)
        => request.target.Account == _accountVersion && !request.cancellation.IsCancellationRequested;

    /// <summary>
    /// Each call builds a new effect. Direction 270 casts the shadow straight down, and only the
    /// opacity varies between callers.
    /// </summary>
    internal static DropShadowEffect CreateShadowEffect(double opacity) => new()
    {
        BlurRadius = 14,
        ShadowDepth = 4,
        Direction = 270,
        Opacity = opacity,
        Color = Color.FromRgb(0x12, 0x86, 0xC4),
    };

    /// <summary>
    /// All four conditions must hold. If _word, the study read version or the account version has
    /// changed since the request was made, its result is treated as stale.
    /// </summary>
    private bool IsWordRequestCurrent(ref LookupRequest request)
        => request.word == _word
            && request.version == _studyReadVersion
            && request.account == _accountVersion
            && !request.cancellation.IsCancellationRequested;

    /// <summary>
    /// An empty query matches every row, because Contains with an empty string returns true.
    /// </summary>
    internal static bool MatchesRowQuery(WordListRow row, string query)
        => row.Word.Contains(query, StringComparison.OrdinalIgnoreCase)
            || row.Meaning.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The order of checks matters. For example, with ReviewTruncated true, PendingReviewTotal 6200
    /// and NewTruncated false, the first message reports all 6200. When both lists are truncated,
    /// the combined message wins. If nothing is truncated, an empty string is returned.
    /// </summary>
    internal static string BuildTruncationNotice(TodayStudyPlan p)
    {
        if (p.ReviewTruncated && p.PendingReviewTotal is { } rt && !p.NewTruncated)
            return $"已统计全部 {rt} 个待复习词（因墨墨同时间接口限制，列表展示其中 {p.PendingReviewCount} 词），可正常搜索或加入新学";
        if (p.NewTruncated && p.ReviewTruncated)
            return "当前待新学与待复习超过单次分页上限（待复习最多分页读取 5 页共 5000 条），可正常搜索或加入新学";
        if (p.ReviewTruncated)
            return "当前待复习超过 5000 词（已分页读取 5 页），可正常搜索或加入新学";
        if (p.NewTruncated)
            return "当前待新学超过 1000 词（墨墨接口单类最多返回 1000 条），可正常搜索或加入新学";
        return string.Empty;
    }

    private bool IsAccountTokenCurrent(ref AccountCancellation guard)
        => guard.account == _accountVersion && !guard.token.IsCancellationRequested;

    private Task PlaySpeech(string word, EnglishAccent accent) => PlaySpeechAsync(word, accent, false);

    /// <summary>
    /// A null from SaveHoverWordAsync is taken as success and turned into the "added" message. Any
    /// non-null string it returns is passed through as the status.
    /// </summary>
    private async Task<string?> AddHoverWordAsync(string word)
    {
        var target = HoverBookmarkStatus(word);
        if (!target.Available)
            return target.Title;
        if (target.Saved)
            return $"「{word}」已在「{target.Title}」中";

        return await SaveHoverWordAsync(word, target)
            ?? $"已加入「{target.Title}」";
    }

    private void RestoreAndLoadWord(string word)
    {
        RestoreWindow();
        SearchAsync(word, true);
    }
    private string GetMnemonicAccountKey() => MnemonicAccountKey;

    private sealed partial record ChineseSnapshot(
        string Query,
        ChineseSearchResult[] Items,
        int Total,
        bool Ready,
        double ScrollOffset);
}
