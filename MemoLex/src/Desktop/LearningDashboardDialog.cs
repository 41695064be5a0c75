using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MemoLex.Core;

namespace MemoLex.Desktop;

internal static class LearningDashboardDialog
{
    internal static Window Build(Window owner, Preferences preferences, FlashcardProgressSnapshot stubbornProgress, int stubbornTotal, Action<string> lookupWord, MemoLex.Core.ContextSentenceStore? contextSentences = null, MemoLex.Core.SpellingMistakeStore? spellingMistakes = null, Action? startContextReview = null, string? accountKey = null)
    {
        var dialog = InputDialog.Shell(owner, "学习统计看板", out var panel);
        dialog.Width = 660;
        // The height follows the work area less 60 but never drops below 540, even on screens
        // shorter than that.
        dialog.MaxHeight = Math.Max(540, SystemParameters.WorkArea.Height - 60);

        var title = new TextBlock { Text = "学习统计看板", FontSize = 22, FontWeight = FontWeights.Bold };
        title.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        panel.Children.Add(title);
        var subtitle = InputDialog.Text("基于本机查词历史与自测记录实时汇总，点击高频词可直接复习。", muted: false);
        subtitle.FontSize = 12;
        subtitle.Margin = new Thickness(0, 3, 0, 14);
        panel.Children.Add(subtitle);

        var history = preferences.SearchHistory;
        var today = DateTime.Today;

        // ── 数据汇总 ─────────────────────────────────────────────────────────
        var days = Enumerable.Range(0, 7).Select(i => today.AddDays(i - 6)).ToArray();
        // Each history entry counts once, on the local calendar day of its last lookup only. A
        // word looked up on several days lands only in its most recent day, so the seven bars
        // count distinct words rather than lookups. Entries with no LastSearched never match.
        var perDay = days.Select(day => history.Count(h => h.LastSearched?.ToLocalTime().Date == day)).ToArray();
        // This is the sum of distinct words whose last lookup fell in the window. It is not the
        // number of lookups, which is why its hint reads as a count of entries.
        var recentLookups = perDay.Sum();
        // The sum is taken as long so that many entries with large LookupCount values cannot
        // overflow an int total.
        var totalLookups = history.Sum(h => (long)h.LookupCount);
        var repeatWords = history.Count(h => h.LookupCount >= 3);
        // The number mastered is the cursor position minus what is still queued, clamped at zero
        // so a queue longer than the cursor never shows a negative. A null Queue counts as empty.
        // Example: Cursor 12 with 5 queued gives 7.
        var mastered = stubbornProgress is null ? 0 : Math.Max(0, stubbornProgress.Cursor - (stubbornProgress.Queue?.Length ?? 0));

        // ── KPI 卡片（四列等宽） ──────────────────────────────────────────────
        var kpiGrid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        for (var index = 0; index < 4; index++)
        {
            kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        AddKpi(0, "近 7 天查词", $"{recentLookups}", "去重词条数", "#0EA5E9");
        AddKpi(1, "累计查词", $"{totalLookups:N0}", $"共 {history.Count} 个不同词", "#14B8A6");
        AddKpi(2, "高频复查词", $"{repeatWords}", "查询 ≥ 3 次", "#D97706");
        AddKpi(3, "卡片已掌握", $"{mastered}", stubbornTotal > 0 ? $"顽固词共 {stubbornTotal}" : "来自卡片自测", "#10B981");
        panel.Children.Add(kpiGrid);

        // ── 近 7 天趋势（柱状图） ──────────────────────────────────────────────
        var trendCard = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 13, 16, 13),
            Margin = new Thickness(0, 0, 0, 14),
        };
        trendCard.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        trendCard.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var trendPanel = new StackPanel();
        var trendTitle = new TextBlock { Text = "近 7 天查词趋势", FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
        trendTitle.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        trendPanel.Children.Add(trendTitle);

        // The floor of 1 keeps the bar-height division defined when all seven days are zero.
        // perDay always has seven items, so Max never sees an empty sequence.
        var maxCount = Math.Max(1, perDay.Max());
        var chart = new Grid { Height = 106 };
        for (var column = 0; column < 7; column++)
        {
            chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (var index = 0; index < 7; index++)
        {
            var count = perDay[index];
            // Bars scale linearly to a 68-unit peak, with a 12-unit floor so small nonzero days
            // stay visible. Zero days get a 4-unit stub. Example: with a max of 10, a count of 1
            // gives max(12, 6.8) = 12 and a count of 5 gives 34.
            var barHeight = count == 0 ? 4d : Math.Max(12, 68d * count / maxCount);
            var bar = new Border
            {
                Width = 26,
                Height = barHeight,
                CornerRadius = new CornerRadius(5, 5, 2, 2),
                Background = count > 0
                    ? new LinearGradientBrush(Color.FromRgb(0x2C, 0xB8, 0xF8), Color.FromRgb(0x0D, 0x88, 0xC8), new Point(0, 0), new Point(0, 1))
                    : ThemeManager.Res("BorderBrush", "#D9E8F4", "#2C4052"),
            };
            var countLabel = new TextBlock
            {
                Text = count > 0 ? count.ToString() : "",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
            };
            countLabel.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            var dayLabel = new TextBlock
            {
                Text = index == 6 ? "今天" : days[index].ToString("MM/dd"),
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            };
            dayLabel.SetResourceReference(TextBlock.ForegroundProperty, index == 6 ? "InkStrongBrush" : "MutedBrush");
            var column = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center };
            column.Children.Add(countLabel);
            column.Children.Add(bar);
            column.Children.Add(dayLabel);
            Grid.SetColumn(column, index);
            chart.Children.Add(column);
        }
        trendPanel.Children.Add(chart);
        trendCard.Child = trendPanel;
        panel.Children.Add(trendCard);

        // ── 高频复查词 Top 5 ──────────────────────────────────────────────────
        var repeatCard = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 13, 16, 13),
            Margin = new Thickness(0, 0, 0, 12),
        };
        repeatCard.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        repeatCard.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var repeatPanel = new StackPanel();
        var repeatTitle = new TextBlock { Text = "高频复查词 Top 5（隐形顽固词）", FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
        repeatTitle.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        repeatPanel.Children.Add(repeatTitle);

        // The threshold here is 2 lookups, while the KPI card above counts words with 3 or more.
        // Ties on count go to the most recently searched entry first, and entries with a null
        // LastSearched sort last.
        var topRepeat = history.Where(h => h.LookupCount >= 2)
            .OrderByDescending(h => h.LookupCount).ThenByDescending(h => h.LastSearched).Take(5).ToArray();
        if (topRepeat.Length == 0)
        {
            var emptyHint = InputDialog.Text("暂无重复查询 2 次以上的单词，继续查词积累吧！", muted: false);
            emptyHint.FontSize = 12;
            repeatPanel.Children.Add(emptyHint);
        }
        else
        {
            // The button style is optional. When the resource is absent, the buttons keep the
            // default style rather than failing.
            var pillStyle = Application.Current.TryFindResource("PillButton") as Style;
            var wrap = new WrapPanel();
            foreach (var entry in topRepeat)
            {
                // The word is copied into a local so that each button's click handler captures its
                // own entry's word.
                var word = entry.Word;
                var button = new Button
                {
                    Content = $"{word}  ·  {entry.LookupCount} 次",
                    FontSize = 12,
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 8, 6),
                    ToolTip = $"点击复习「{word}」（最近查询：{entry.DisplayTime}）",
                };
                if (pillStyle is not null)
                {
                    button.Style = pillStyle;
                }
                // The dialog is closed before the lookup runs, so the lookup acts on the owner
                // window and not underneath this dialog.
                button.Click += (_, _) =>
                {
                    dialog.Close();
                    lookupWord(word);
                };
                wrap.Children.Add(button);
            }
            repeatPanel.Children.Add(wrap);
        }
        repeatCard.Child = repeatPanel;
        panel.Children.Add(repeatCard);

        // ── 原句与拼写错点 ────────────────────────────────────────────────────
        if (contextSentences is not null || spellingMistakes is not null)
        {
            var sentences = contextSentences?.List(accountKey: accountKey) ?? Array.Empty<MemoLex.Core.ContextSentenceItem>();
            var mistakes = spellingMistakes?.ListActive() ?? Array.Empty<MemoLex.Core.SpellingMistakeRecord>();
            var learningCard = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 13, 16, 13),
                Margin = new Thickness(0, 0, 0, 12),
            };
            learningCard.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            learningCard.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");

            var learningRow = new DockPanel();
            // The self-test button exists only when a callback is supplied. It is disabled when no
            // sentences are saved, so the callback never starts with an empty set.
            if (startContextReview is not null)
            {
                var contextButton = new Button { Content = sentences.Count > 0 ? $"原句自测（{sentences.Count}）" : "暂无原句", IsEnabled = sentences.Count > 0, FontSize = 12, Padding = new Thickness(14, 7, 14, 7), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), ToolTip = "用你保存过的原句做离线语境自测" };
                if (Application.Current.TryFindResource("AccentButton") is Style accent) contextButton.Style = accent;
                contextButton.Click += (_, _) => { dialog.Close(); startContextReview(); };
                // The button is docked right and added before the text, so the text, added last,
                // fills the remaining width of the DockPanel.
                DockPanel.SetDock(contextButton, Dock.Right);
                learningRow.Children.Add(contextButton);
            }
            var learningText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var learningTitle = new TextBlock { Text = "原句复习 & 拼写错点记忆", FontSize = 13, FontWeight = FontWeights.SemiBold };
            learningTitle.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
            learningText.Children.Add(learningTitle);
            var detail = new List<string> { $"已保存 {sentences.Count} 条阅读原句" };
            if (mistakes.Count > 0)
            {
                // Only the first three active mistakes are previewed, each shown as word with its
                // correct and wrong options. The full count still appears in the line.
                var preview = string.Join("、", mistakes.Take(3).Select(m => $"{m.Word}（{m.CorrectOption}/{m.WrongOption}）"));
                detail.Add($"待巩固拼写错点 {mistakes.Count} 词：{preview}");
            }
            else detail.Add("拼写练习会自动记住具体错点，连续 2 次拼对后自动清除");
            var detailText = new TextBlock { Text = string.Join(" · ", detail), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            detailText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            learningText.Children.Add(detailText);
            learningRow.Children.Add(learningText);
            learningCard.Child = learningRow;
            panel.Children.Add(learningCard);
        }

        // ── 考试倒计时 ────────────────────────────────────────────────────────
        if (preferences.ShowExamCountdown && preferences.ExamDate is { } examDate)
        {
            // The countdown compares calendar dates only. A past exam date clamps to 0 rather than
            // showing negative days.
            var daysLeft = Math.Max(0, (examDate.Date - DateTime.Today).Days);
            var examCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 14, 10),
                Background = ThemeManager.Res("WarnBgBrush", "#FFF7E6", "#332614"),
                BorderBrush = ThemeManager.Res("WarnBorderBrush", "#F4CF86", "#6E4F1D"),
            };
            var examRow = new DockPanel();
            var countText = new TextBlock
            {
                Text = $"还剩 {daysLeft} 天",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = ThemeManager.Res("WarnFgBrush", "#9A5207", "#F8C76A"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // As with the learning card, the count is docked right and added first so the exam
            // title fills the rest.
            DockPanel.SetDock(countText, Dock.Right);
            examRow.Children.Add(countText);
            examRow.Children.Add(new TextBlock
            {
                Text = $"目标考试：{preferences.ExamName}（{examDate:yyyy-MM-dd}）",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeManager.Res("WarnFgBrush", "#9A5207", "#F8C76A"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            examCard.Child = examRow;
            panel.Children.Add(examCard);
        }

        return dialog;

        // AddKpi writes into kpiGrid, which is captured from the enclosing method. It therefore
        // has to run after the four star-width columns exist, and col must be in the range 0 to 3.
        void AddKpi(int col, string label, string value, string hint, string accentHex)
        {
            var cell = new Border
            {
                CornerRadius = new CornerRadius(11),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(13, 11, 13, 11),
                Margin = new Thickness(col == 0 ? 0 : 4, 0, col == 3 ? 0 : 4, 0),
            };
            cell.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            cell.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            var cellPanel = new StackPanel();
            var cellLabel = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold };
            cellLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            var cellValue = new TextBlock { Text = value, FontSize = 23, FontWeight = FontWeights.Bold, Foreground = ThemeManager.Hex(accentHex), Margin = new Thickness(0, 3, 0, 2) };
            var cellHint = new TextBlock { Text = hint, FontSize = 10.5 };
            cellHint.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            cellPanel.Children.Add(cellLabel);
            cellPanel.Children.Add(cellValue);
            cellPanel.Children.Add(cellHint);
            cell.Child = cellPanel;
            Grid.SetColumn(cell, col);
            kpiGrid.Children.Add(cell);
        }
    }
}
