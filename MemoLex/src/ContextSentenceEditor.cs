/*
 * Builds the WPF window for adding or editing one context sentence: the word (editable only when
 * adding and allowed), the English sentence, the Chinese translation, the source and the tags,
 * plus a status line and a footer of buttons. The two save buttons and Ctrl+Enter all go through
 * Commit. Commit checks the input, packs it into a ContextSentenceDraft and hands it to the
 * caller's save callback with a sync flag. The optional delete callback is used only in edit mode.
 * One local busy flag is shared by RunBusy, the Closing handler and the callbacks. It blocks
 * re-entry and closing while an operation is running, so every successful path clears it before
 * calling Close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MemoLex.Core;

namespace MemoLex;

/// <summary>
/// 语境例句编辑对话框（添加/编辑）。支持填写所属单词、英文例句、中文译文、
/// 来源与标签，并可选择「保存到本地」或「同步到本地 + 墨墨云端」。
/// </summary>
internal static class ContextSentenceEditor
{
    /// <summary>
    /// Preset sources. Clicking one replaces the whole source box text rather than appending to it.
    /// </summary>
    private static readonly string[] QuickSources = { "自建例句", "真题例句", "段落翻译", "阅读摘录" };
    /// <summary>
    /// Preset tags. Each button toggles its tag in the tags box instead of only adding it.
    /// </summary>
    private static readonly string[] QuickTags = { "考研", "四级", "六级", "高考", "雅思", "托福" };

    /// <summary>构建并返回编辑窗口。</summary>
    internal static Window Build(
        Window owner,
        string word,
        ContextSentenceItem? original,
        bool canSync,
        Func<ContextSentenceDraft, bool, Task> save,
        Func<Task<bool>>? delete = null,
        bool allowEditWord = false)
    {
        // Edit mode depends only on whether original is non-null. Otherwise an existing item's
        // Word takes precedence over the word argument.
        var isEdit = original is not null;
        var initialWord = (original?.Word ?? word ?? "").Trim();
        var titleSuffix = initialWord.Length > 0 ? " · " + initialWord : "";
        var dialog = InputDialog.Shell(owner, (isEdit ? "编辑例句" : "添加例句") + titleSuffix, out var actions);
        dialog.Width = 660;
        // The extra 50 pixels make room for the word row, which exists only when adding with
        // allowEditWord set.
        dialog.Height = allowEditWord && !isEdit ? 625 : 575;
        dialog.MinWidth = 540;
        dialog.MinHeight = 500;
        // Manual sizing keeps the fixed height above, so the two star rows share whatever space
        // the Auto rows leave.
        dialog.SizeToContent = SizeToContent.Manual;

        var body = new Grid { Margin = new Thickness(24, 16, 24, 20) };
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The sentence and translation rows split the leftover height 1.15 to 0.85. For example,
        // 200 pixels of leftover space gives 115 to the sentence and 85 to the translation.
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.15, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.85, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Either style can be null when the resource is missing or there is no Application.
        // Buttons then keep their default look.
        var pillStyle = Application.Current?.TryFindResource("PillButton") as Style;
        var accentStyle = Application.Current?.TryFindResource("AccentButton") as Style;

        var statusPanel = new DockPanel();
        // IsCloud is tested before HasUnsyncedCloudEdit, so an item with both set is labelled as a
        // cloud sentence.
        var sourceText = original is null ? "新建例句" : original.IsCloud ? "云端例句" : original.HasUnsyncedCloudEdit ? "待同步修改" : "本地例句";
        var pill = new Border { CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = sourceText, FontSize = 11, FontWeight = FontWeights.SemiBold } };
        // The warning colours depend only on HasUnsyncedCloudEdit, not on the label chosen above.
        // Resource references are dynamic, so the brushes follow any later change to those
        // resources.
        if (original is not null && original.HasUnsyncedCloudEdit) { pill.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush"); pill.SetResourceReference(Border.BorderBrushProperty, "WarnBorderBrush"); ((TextBlock)pill.Child).SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush"); }
        else { pill.SetResourceReference(Border.BackgroundProperty, "PillBgBrush"); pill.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush"); ((TextBlock)pill.Child).SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush"); }
        DockPanel.SetDock(pill, Dock.Left);
        statusPanel.Children.Add(pill);
        // The hint follows the same precedence as the pill: cloud, then unsynced edit, then
        // whether syncing is available at all.
        var hint = new TextBlock
        {
            Text = original is not null && original.IsCloud ? "已与墨墨云端同步，点击「同步到墨墨」会直接更新云端内容。"
                : original is not null && original.HasUnsyncedCloudEdit ? "本地修改尚未同步，点击「同步到墨墨」即可更新云端例句。"
                : canSync ? "支持保存到本地离线自测，或一键同步到墨墨云端（手机端同步可见）。" : "当前未登录墨墨账号，可先保存到本地，登录后随时同步到墨墨云端。",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        statusPanel.Children.Add(hint);
        var headerBorder = new Border { Child = statusPanel, Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 12), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        headerBorder.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
        headerBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        // The header has no Grid.SetRow call, so it sits in row 0 by default.
        body.Children.Add(headerBorder);

        // 所属单词
        TextBox? wordBox = null;
        // When this block is skipped, row 1 is an empty Auto row and takes no height. Commit then
        // falls back to initialWord.
        if (allowEditWord && !isEdit)
        {
            var wordPanel = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            wordPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
            wordPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var wordLabel = new TextBlock
            {
                Text = "所属单词 *",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            wordLabel.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
            wordPanel.Children.Add(wordLabel);
            wordBox = new TextBox
            {
                Text = initialWord,
                MaxLength = 100,
                FontSize = 14,
                Height = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                Padding = new Thickness(9, 2, 9, 2),
                ToolTip = "填写该例句对应的英文单词或短语"
            };
            Grid.SetColumn(wordBox, 1);
            wordPanel.Children.Add(wordBox);
            Grid.SetRow(wordPanel, 1);
            body.Children.Add(wordPanel);
            // Registered names let the controls be found by name within the dialog's name scope. A
            // duplicate name would throw, so each call needs a fresh dialog.
            dialog.RegisterName("ContextWordText", wordBox);
        }

        // 英文例句
        var sentencePanel = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        sentencePanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sentencePanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var sentenceCaption = new TextBlock
        {
            Text = "英文例句 *",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(1, 0, 0, 5)
        };
        sentenceCaption.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        sentencePanel.Children.Add(sentenceCaption);
        // MaxLength limits only what the user types. Text preloaded from original is not cut to
        // 2000 characters.
        var sentenceBox = new TextBox
        {
            Text = original?.Sentence ?? "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 2000,
            FontSize = 14.5,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            Padding = new Thickness(10, 8, 10, 8)
        };
        Grid.SetRow(sentenceBox, 1);
        sentencePanel.Children.Add(sentenceBox);
        // The sentence block takes the taller star row, 2, and the translation block below takes
        // row 3.
        Grid.SetRow(sentencePanel, 2);
        body.Children.Add(sentencePanel);
        dialog.RegisterName("ContextSentenceText", sentenceBox);

        // 中文译文
        var translationPanel = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        translationPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        translationPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var translationCaption = new TextBlock
        {
            Text = "中文译文",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(1, 0, 0, 5)
        };
        translationCaption.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        translationPanel.Children.Add(translationCaption);
        var translationBox = new TextBox
        {
            Text = original?.Translation ?? "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 2000,
            FontSize = 13.5,
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            Padding = new Thickness(10, 8, 10, 8)
        };
        Grid.SetRow(translationBox, 1);
        translationPanel.Children.Add(translationBox);
        Grid.SetRow(translationPanel, 3);
        body.Children.Add(translationPanel);
        dialog.RegisterName("ContextTranslationText", translationBox);

        // 来源与标签
        var metaPanel = new StackPanel();
        var sourceRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        sourceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        sourceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(176) });
        sourceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var sourceLabel = new TextBlock
        {
            Text = "来源",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        sourceLabel.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        sourceRow.Children.Add(sourceLabel);
        var sourceBox = new TextBox
        {
            Text = string.IsNullOrWhiteSpace(original?.Source) ? "自建例句" : original!.Source,
            MaxLength = 100,
            FontSize = 12.5,
            Height = 30,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(sourceBox, 1);
        sourceRow.Children.Add(sourceBox);
        dialog.RegisterName("ContextSourceText", sourceBox);
        var sourcePanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var value in QuickSources)
        {
            var add = new Button { Content = value, FontSize = 11, Padding = new Thickness(8, 2.5, 8, 2.5), Margin = new Thickness(0, 2, 5, 2) };
            if (pillStyle is not null) add.Style = pillStyle;
            add.Click += (_, _) => sourceBox.Text = value;
            sourcePanel.Children.Add(add);
        }
        Grid.SetColumn(sourcePanel, 2);
        sourceRow.Children.Add(sourcePanel);
        metaPanel.Children.Add(sourceRow);

        var tagsRow = new Grid();
        tagsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        tagsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(176) });
        tagsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var tagsLabel = new TextBlock
        {
            Text = "标签",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        tagsLabel.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        tagsRow.Children.Add(tagsLabel);
        var tagsBox = new TextBox
        {
            Text = original?.Tags is { Count: > 0 } ? string.Join("，", original.Tags) : "",
            MaxLength = 200,
            FontSize = 12.5,
            Height = 30,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "多个标签可用逗号或空格分隔"
        };
        Grid.SetColumn(tagsBox, 1);
        tagsRow.Children.Add(tagsBox);
        dialog.RegisterName("ContextTagsText", tagsBox);
        var tagsPanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var tagValue in QuickTags)
        {
            var add = new Button { Content = tagValue, FontSize = 11, Padding = new Thickness(8, 2.5, 8, 2.5), Margin = new Thickness(0, 2, 5, 2) };
            if (pillStyle is not null) add.Style = pillStyle;
            // Each click re-parses the box, so tags the user typed by hand are kept and rewritten
            // in the same comma-joined form.
            add.Click += (_, _) =>
            {
                var tags = ContextSentenceHelper.ParseTags(tagsBox.Text).ToList();
                // The match ignores case, so a typed tag that differs only in letter case counts
                // as the same tag and is removed.
                var idx = tags.FindIndex(tag => tag.Equals(tagValue, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    tags.RemoveAt(idx);
                }
                else if (tags.Count < 10)
                {
                    tags.Add(tagValue);
                }
                tagsBox.Text = string.Join("，", tags);
            };
            tagsPanel.Children.Add(add);
        }
        Grid.SetColumn(tagsPanel, 2);
        tagsRow.Children.Add(tagsPanel);
        metaPanel.Children.Add(tagsRow);
        var metaBorder = new Border { Child = metaPanel, Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        metaBorder.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
        metaBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        Grid.SetRow(metaBorder, 4);
        body.Children.Add(metaBorder);

        // This line starts as a usage hint and is later overwritten with progress, validation and
        // error messages.
        var status = InputDialog.Text("多个标签可用逗号或空格分隔；本地保存支持离线自测。", true);
        status.Margin = new Thickness(0, 10, 0, 12);
        status.FontSize = 12;
        Grid.SetRow(status, 5);
        body.Children.Add(status);

        // 忙碌态（保存/同步/删除期间锁定，防止重复提交）。
        var busy = false;
        // Closing is refused while an operation runs, including through the title bar. That is why
        // the save and delete paths reset busy before calling Close.
        dialog.Closing += (_, e) => { if (busy) e.Cancel = true; };
        // Disabling body also disables the footer, since the footer lives inside body, so no
        // button can start a second operation. On failure the dialog stays open for another try.
        async Task RunBusy(Func<Task> action)
        {
            if (busy) return;
            busy = true;
            body.IsEnabled = false;
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                // Only these exception types show their own message. Any other exception gets the
                // generic retry text, so unexpected details never reach the status line.
                status.Text = ex is MemoLex.Services.MaiMemoException or ArgumentException or System.IO.IOException
                    ? ex.Message : "操作未完成，请稍后重试。";
            }
            finally
            {
                // The finally block also runs after a successful Close. By then busy has already
                // been cleared.
                busy = false;
                body.IsEnabled = true;
            }
        }

        // 删除（编辑模式）
        var footer = new DockPanel();
        // The delete button appears only when editing and when the caller supplied a delete
        // callback.
        if (isEdit && delete is not null)
        {
            var deleteButton = new Button
            {
                Content = original!.IsCloud ? "删除云端与本地例句" : "删除例句",
                Padding = new Thickness(12, 6, 12, 6),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(202, 58, 74)),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(deleteButton, Dock.Left);
            footer.Children.Add(deleteButton);
            dialog.RegisterName("DeleteContextSentence", deleteButton);
            deleteButton.Click += async (_, _) => await RunBusy(async () =>
            {
                status.Text = original!.IsCloud ? "正在删除例句…" : "正在移除例句…";
                // A true result means the item was removed, so the dialog closes. A false result,
                // presumably a declined confirmation, keeps it open with a note.
                if (await delete()) { busy = false; dialog.Close(); }
                else status.Text = "已取消删除。";
            });
        }

        var rightButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancelButton = new Button { Content = "取消", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 6, 14, 6) };
        // Cancel simply closes. While busy it is disabled with the rest of body, and Closing would
        // refuse anyway.
        cancelButton.Click += (_, _) => dialog.Close();
        rightButtons.Children.Add(cancelButton);
        var saveLocalButton = new Button { Content = "保存到本地", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 6, 14, 6) };
        if (pillStyle is not null) saveLocalButton.Style = pillStyle;
        rightButtons.Children.Add(saveLocalButton);
        dialog.RegisterName("SaveContextLocal", saveLocalButton);

        // Without sync ability the button is disabled and its tooltip points the user to logging
        // in.
        var syncButton = new Button { Content = "同步到墨墨", Padding = new Thickness(16, 6, 16, 6), IsEnabled = canSync, ToolTip = canSync ? "保存到本地并同步到你的墨墨账号" : "请先在设置中登录墨墨账号" };
        if (accentStyle is not null) syncButton.Style = accentStyle;
        rightButtons.Children.Add(syncButton);
        dialog.RegisterName("SaveContextCloud", syncButton);
        DockPanel.SetDock(rightButtons, Dock.Right);
        footer.Children.Add(rightButtons);
        Grid.SetRow(footer, 6);
        body.Children.Add(footer);

        // The body is only attached here, after all rows and the footer have been added.
        InputDialog.SetBody(dialog, body);

        // Validation runs before RunBusy, so a rejected input never locks the form and only writes
        // the reason to the status line.
        async Task Commit(bool sync)
        {
            var resolvedWord = (wordBox?.Text ?? initialWord).Trim();
            // The word must be 1 to 100 characters after trimming. When there is no word box, an
            // empty initialWord fails here and there is nothing to focus.
            if (resolvedWord.Length == 0 || resolvedWord.Length > 100)
            {
                status.Text = "请先填写有效的英文单词。";
                wordBox?.Focus();
                return;
            }
            var sentence = sentenceBox.Text.Trim();
            // The sentence is the only other required field. The translation may be left empty.
            if (sentence.Length == 0)
            {
                status.Text = "请先填写英文例句内容。";
                sentenceBox.Focus();
                return;
            }
            // A blank source falls back to the first preset, so the draft never carries an empty
            // source.
            var draft = new ContextSentenceDraft(
                resolvedWord,
                sentence,
                translationBox.Text.Trim(),
                string.IsNullOrWhiteSpace(sourceBox.Text) ? "自建例句" : sourceBox.Text.Trim(),
                ContextSentenceHelper.ParseTags(tagsBox.Text));
            await RunBusy(async () =>
            {
                status.Text = sync ? "正在保存并同步到墨墨…" : "正在保存到本地…";
                // If save throws, this task stops here. RunBusy shows the message and re-enables
                // the form without closing.
                await save(draft, sync);
                busy = false;
                dialog.Close();
            });
        }
        saveLocalButton.Click += async (_, _) => await Commit(false);
        syncButton.Click += async (_, _) => await Commit(true);

        // PreviewKeyDown runs before the multiline boxes see the key, so marking it handled stops
        // Enter from inserting a newline. The bitmask test also accepts Ctrl+Shift+Enter.
        dialog.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                e.Handled = true;
                // Ctrl+Enter syncs when syncing is available and otherwise saves locally. A press
                // during an operation is ignored by the busy guard inside RunBusy.
                await Commit(canSync);
            }
        };

        // Focus goes to the word box only when it exists and is empty. Otherwise it goes to the
        // sentence box, with the caret placed after any existing text.
        dialog.Loaded += (_, _) =>
        {
            if (wordBox is not null && string.IsNullOrWhiteSpace(wordBox.Text))
            {
                wordBox.Focus();
            }
            else
            {
                sentenceBox.Focus();
                sentenceBox.CaretIndex = sentenceBox.Text.Length;
            }
        };

        return dialog;
    }
}
