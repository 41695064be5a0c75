/*
 * Builds the learning statistics window from the saved lookup history and an optional flashcard
 * progress snapshot. Build first works out every figure from the history. These are the seven-day
 * daily counts, the cumulative total, the repeated-word count and the mastered count. It then
 * stacks four sections into the panel that InputDialog.Shell supplies: KPI cards, a bar chart,
 * buttons for the most-reviewed words and an exam countdown. Theme colours are bound with
 * SetResourceReference or fetched through ThemeManager. Each word button closes the window and
 * then calls the caller's lookup callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MemoLex.Core;

namespace MemoLex.Desktop;

/// <summary>
/// 「学习统计看板」—— 读本机查词 / 自测数据，画出反馈感。所有数据来自
/// <see cref="Preferences.SearchHistory"/> 与 <see cref="FlashcardProgressSnapshot"/>，
/// 跟随主题（用 SetResourceReference 走 ThemeManager 的动态资源）。
/// 点击“最常复查”里的词，会关闭看板并查询该词。
/// </summary>
internal static class LearningDashboardDialog
{
    internal static Window Build(
        Window owner,
        Preferences preferences,
        FlashcardProgressSnapshot? stubbornProgress,
        int stubbornTotal,
        Action<string> lookupWord)
    {
        // The window's title is set here, and the content goes into the panel returned through the
        // out parameter. Every section below is appended to that panel in display order.
        var dialog = InputDialog.Shell(owner, "学习统计看板", out var panel);
        dialog.Width = 660;
        // The window is never capped below 540. When the work area is taller than 600, the cap
        // becomes the work area height minus 60.
        dialog.MaxHeight = Math.Max(540, SystemParameters.WorkArea.Height - 60);

        var headerTb = new TextBlock
        {
            Text = "学习统计看板",
            FontSize = 22,
            FontWeight = FontWeights.Bold
        };
        headerTb.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        panel.Children.Add(headerTb);
        var introTb = InputDialog.Text("统计本机查词与自测记录，点击单词可直接复习。", false);
        introTb.FontSize = 12;
        introTb.Margin = new Thickness(0, 3, 0, 14);
        panel.Children.Add(introTb);

        // 数据口径：查词历史 = LookupCount，过去 7 天趋势用 LastSearched 落到本地日期上。
        var history = preferences.SearchHistory;
        var today = DateTime.Today;
        // Index 0 is six days ago and index 6 is today. For example, if today is the 10th, the
        // array runs from the 4th to the 10th. The chart labels rely on this order.
        var days = Enumerable.Range(0, 7).Select(i => today.AddDays(i - 6)).ToArray();
        // Each history entry counts once, on the local date of its LastSearched, and its
        // LookupCount is ignored. An entry last searched today adds to today's count only, even if
        // it was also looked up earlier in the week. Entries with no LastSearched never count.
        var daily = days.Select(day => history.Count(h => h.LastSearched is { } last && last.ToLocalTime().Date == day)).ToArray();
        // This is the number of distinct words whose latest lookup falls in the seven days. It is
        // not the number of lookups.
        var totalLookups = daily.Sum();
        // Each count is widened to long before summing, so the total cannot overflow int.
        var cumulativeLookups = history.Sum(h => (long)h.LookupCount);
        var stubbornCandidates = history.Count(h => h.LookupCount >= 3);
        // Cursor minus queue length, clamped at zero. A null queue counts as length 0. For
        // example, Cursor 12 with a queue of 5 gives 7. A null snapshot gives 0.
        var mastered = stubbornProgress is null ? 0 : Math.Max(0, stubbornProgress.Cursor - (stubbornProgress.Queue?.Length ?? 0));

        // —— KPI 行：近 7 天查词 / 累计查词 / 反复词 / 卡片掌握 ——
        var kpiGrid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        for (int col = 0; col < 4; col++)
        {
            kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // Places one card in the given column. The side margins leave an 8-pixel gap between
        // neighbouring cards and none at the outer edges.
        void AddKpiCard(int col, string label, string value, string hint, string accentHex)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(11),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(13, 11, 13, 11),
                Margin = new Thickness(col == 0 ? 0 : 4, 0, col == 3 ? 0 : 4, 0)
            };
            // Resource references make the card brushes follow theme changes while the window is
            // open. The value's accent colour is instead built from the fixed hex string it is
            // given.
            card.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            var sp = new StackPanel();
            var labelTb = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold };
            labelTb.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            var valueTb = new TextBlock
            {
                Text = value,
                FontSize = 23,
                FontWeight = FontWeights.Bold,
                Foreground = ThemeManager.Hex(accentHex),
                Margin = new Thickness(0, 3, 0, 2)
            };
            var hintTb = new TextBlock { Text = hint, FontSize = 10.5 };
            hintTb.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            sp.Children.Add(labelTb);
            sp.Children.Add(valueTb);
            sp.Children.Add(hintTb);
            card.Child = sp;
            Grid.SetColumn(card, col);
            kpiGrid.Children.Add(card);
        }
        AddKpiCard(0, "近 7 天查词", $"{totalLookups}", "查过的词", "#0EA5E9");
        AddKpiCard(1, "累计查词", $"{cumulativeLookups:N0}", $"共 {history.Count} 个不同词", "#14B8A6");
        AddKpiCard(2, "反复查词", $"{stubbornCandidates}", "查询 ≥ 3 次", "#D97706");
        // The hint shows the stubborn-word total only when it is positive.
        AddKpiCard(3, "卡片已掌握", $"{mastered}", stubbornTotal > 0 ? $"顽固词共 {stubbornTotal}" : "来自卡片自测", "#10B981");
        panel.Children.Add(kpiGrid);

        // —— 趋势：近 7 天查词柱状图（纯 UI 构造）——
        var trendCard = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 13, 16, 13),
            Margin = new Thickness(0, 0, 0, 14)
        };
        trendCard.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        trendCard.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var trendPanel = new StackPanel();
        var trendTitle = new TextBlock
        {
            Text = "近 7 天查词趋势",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        };
        trendTitle.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        trendPanel.Children.Add(trendTitle);

        // The floor of 1 keeps the scaling below from dividing by zero when all seven days are
        // empty.
        var maxDaily = Math.Max(1, daily.Max());
        var trendGrid = new Grid { Height = 106 };
        for (int i = 0; i < 7; i++)
        {
            trendGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (int i = 0; i < 7; i++)
        {
            var count = daily[i];
            // Heights scale against the busiest day, up to 68. Non-zero days get at least 12 so
            // they stay visible, and empty days get a 4-pixel stub. With a maximum of 10, a count
            // of 1 gives 6.8, which is raised to 12. A count of 10 gives 68.
            var barHeight = count == 0 ? 4 : Math.Max(12, 68.0 * count / maxDaily);
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center };
            var numTb = new TextBlock
            {
                Text = count > 0 ? count.ToString() : "",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            numTb.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            var bar = new Border
            {
                Width = 26,
                Height = barHeight,
                CornerRadius = new CornerRadius(5, 5, 2, 2),
                Background = count > 0
                    ? new LinearGradientBrush(Color.FromRgb(0x2C, 0xB8, 0xF8), Color.FromRgb(0x0D, 0x88, 0xC8), new Point(0, 0), new Point(0, 1))
                    : ThemeManager.Res("BorderBrush", "#D9E8F4", "#2C4052")
            };
            var dateTb = new TextBlock
            {
                Text = i == 6 ? "今天" : days[i].ToString("MM/dd"),
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            dateTb.SetResourceReference(TextBlock.ForegroundProperty, i == 6 ? "InkStrongBrush" : "MutedBrush");
            col.Children.Add(numTb);
            col.Children.Add(bar);
            col.Children.Add(dateTb);
            Grid.SetColumn(col, i);
            trendGrid.Children.Add(col);
        }
        trendPanel.Children.Add(trendGrid);
        trendCard.Child = trendPanel;
        panel.Children.Add(trendCard);

        // —— 最常复查的词 ——
        var topCard = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 13, 16, 13),
            Margin = new Thickness(0, 0, 0, 12)
        };
        topCard.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        topCard.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var topPanel = new StackPanel();
        var topTitle = new TextBlock
        {
            Text = "最常复查的词",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        topTitle.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        topPanel.Children.Add(topTitle);

        // Words looked up at least twice, with the highest counts first. Ties go to the more
        // recent LastSearched, and entries with no LastSearched sort last. At most five are shown.
        var tops = history.Where(h => h.LookupCount >= 2)
            .OrderByDescending(h => h.LookupCount)
            .ThenByDescending(h => h.LastSearched)
            .Take(5)
            .ToArray();
        if (tops.Length == 0)
        {
            var emptyTb = InputDialog.Text("暂无重复查询 2 次以上的单词，继续查词积累吧！", false);
            emptyTb.FontSize = 12;
            topPanel.Children.Add(emptyTb);
        }
        else
        {
            // If the PillButton style is missing, TryFindResource yields null and the buttons keep
            // their default style.
            var pillStyle = Application.Current.TryFindResource("PillButton") as Style;
            var tagsPanel = new WrapPanel();
            foreach (var h in tops)
            {
                var btn = new Button
                {
                    Content = $"{h.Word}  ·  {h.LookupCount} 次",
                    FontSize = 12,
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 8, 6),
                    ToolTip = $"点击复习「{h.Word}」（最近查询：{h.DisplayTime}）"
                };
                if (pillStyle is not null)
                {
                    btn.Style = pillStyle;
                }
                // The closure captures this word string, so each button looks up its own word.
                var word = h.Word;
                btn.Click += (_, _) =>
                {
                    // The dashboard closes before the lookup runs, so the result appears with this
                    // window already gone.
                    dialog.Close();
                    lookupWord(word);
                };
                tagsPanel.Children.Add(btn);
            }
            topPanel.Children.Add(tagsPanel);
        }
        topCard.Child = topPanel;
        panel.Children.Add(topCard);

        // —— 考试领航 ——
        if (preferences.ShowExamCountdown && preferences.ExamDate is { } due)
        {
            // Only whole dates are compared, so the time of day is ignored. A date already past
            // shows 0 instead of a negative number. For example, an exam tomorrow at any hour
            // gives 1.
            var daysLeft = Math.Max(0, (due.Date - DateTime.Today).Days);
            var guideCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 14, 10),
                Background = ThemeManager.Res("WarnBgBrush", "#FFF7E6", "#332614"),
                BorderBrush = ThemeManager.Res("WarnBorderBrush", "#F4CF86", "#6E4F1D")
            };
            var guide = new DockPanel();
            var daysTb = new TextBlock
            {
                Text = $"还剩 {daysLeft} 天",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = ThemeManager.Res("WarnFgBrush", "#9A5207", "#F8C76A"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The right-docked count is added first, so the exam text added after it fills the
            // remaining width on the left.
            DockPanel.SetDock(daysTb, Dock.Right);
            guide.Children.Add(daysTb);
            guide.Children.Add(new TextBlock
            {
                Text = $"目标考试：{preferences.ExamName}（{due:yyyy-MM-dd}）",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeManager.Res("WarnFgBrush", "#9A5207", "#F8C76A"),
                VerticalAlignment = VerticalAlignment.Center
            });
            guideCard.Child = guide;
            panel.Children.Add(guideCard);
        }

        // The window is returned without being shown. Showing it is left to the caller.
        return dialog;
    }
}
