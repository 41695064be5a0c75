/*
 * Builds, without showing, a dialog for editing one word's mnemonic. It has a type picker with its
 * description, a multi-line editor, and save buttons that pass the chosen type, the trimmed text
 * and a sync flag to the caller's save delegate. For the two compound types, a row of insert
 * buttons and a live preview card appear. Every type change or keystroke reruns RefreshPreview,
 * which re-analyses the text with MnemonicParts and redraws the first breakdown as chips. A busy
 * flag shared by SaveAsync and the Closing handler keeps the window open while the delegate is
 * awaited.
 */
using MemoLex.Core;
using MemoLex.Desktop;
using System.Windows;
using System.Windows.Controls;

namespace MemoLex;

internal static class MnemonicEditor
{
    internal static IReadOnlyList<string> Types => MnemonicTypes.All;

    internal static Window Build(Window owner, string word, string noteType, string initial, bool canSync,
        Func<string, string, bool, Task> save, string? primaryPos = null, Action<string?>? openGuide = null)
    {
        var dialog = InputDialog.Shell(owner, "编辑助记 · " + word, out _);
        // Manual sizing lets the explicit Width and Height govern the window, so the star-height
        // editor row takes up any extra height.
        dialog.Width = 670; dialog.Height = 565; dialog.MinWidth = 540; dialog.MinHeight = 460;
        dialog.SizeToContent = SizeToContent.Manual;
        // TryFindResource returns null when the style is absent, so helper and guide buttons fall
        // back to the default button look instead of throwing.
        var pillStyle = System.Windows.Application.Current.TryFindResource("PillButton") as Style;
        Button CreateHelperButton(string label, string tip, Action onClick)
        {
            var button = new Button { Content = label, FontSize = 11, Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 6, 4), ToolTip = tip };
            if (pillStyle != null) button.Style = pillStyle;
            button.Click += (_, _) => onClick();
            return button;
        }
        var body = new Grid { Margin = new Thickness(22, 16, 22, 18) };
        // Rows from top to bottom: 0 type card, 1 helper buttons, 2 editor (star, takes leftover
        // height), 3 preview card, 4 status text, 5 action buttons. The instruction card gets no
        // Grid.SetRow, so it sits in row 0 by default.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            body.RowDefinitions.Add(new RowDefinition { Height = height });

        // 当前类型的释义随选择切换。
        var heading = new StackPanel();
        var topLine = new DockPanel();
        // The guide button is added before the combo box so it docks to the right edge. The combo
        // box, as the DockPanel's last child, fills what remains but stays left-aligned at its
        // fixed width.
        if (openGuide != null)
        {
            var guide = new Button { Content = "词根词缀速查", FontSize = 11, Padding = new Thickness(9, 4, 9, 4),
                VerticalAlignment = VerticalAlignment.Center, ToolTip = "打开零基础词根词缀入门与速查手册" };
            if (pillStyle != null) guide.Style = pillStyle;
            guide.Click += (_, _) => openGuide?.Invoke(null);
            DockPanel.SetDock(guide, Dock.Right);
            topLine.Children.Add(guide);
        }
        // If the normalized type is not one of Types, the combo box has no selection, and
        // SaveAsync refuses to save until a type is picked.
        var type = new ComboBox { ItemsSource = Types, SelectedItem = MnemonicTypes.Normalize(noteType)!,
            Width = 148, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        topLine.Children.Add(type);
        var guidance = InputDialog.Text(MnemonicTypes.Description(type.SelectedItem as string), false);
        guidance.Margin = new Thickness(0, 6, 0, 0);
        guidance.FontSize = 12;
        heading.Children.Add(topLine);
        heading.Children.Add(guidance);
        var instruction = new Border { Child = heading, Padding = new Thickness(13, 10, 13, 10), Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        instruction.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
        instruction.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        body.Children.Add(instruction);
        // Registering names lets these controls be looked up on the dialog with FindName. The
        // editor, the type picker and both save buttons are registered the same way below.
        dialog.RegisterName("MnemonicTypeDescription", guidance);

        // MaxLength limits only what the user types; text assigned in code, such as the initial
        // value or inserted snippets, is not cut to 20000 characters.
        var text = new TextBox { Text = initial, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxLength = 20000,
            FontSize = 15, FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI") };
        // Replaces the current selection with the snippet and puts the caret caretOffsetFromEnd
        // characters before the snippet's end. Example: caret at 5, no selection, snippet "（）"
        // with offset 1 gives caret 5+2-1 = 6, between the brackets. The clamp keeps the caret
        // within 0..length.
        void InsertSnippet(string snippet, int caretOffsetFromEnd = 0)
        {
            var insertionPoint = text.SelectionStart;
            // SelectionStart is read before Text is replaced, because the assignment resets the
            // selection. That assignment also raises TextChanged, which refreshes the preview.
            var updated = (text.Text ?? "").Remove(insertionPoint, text.SelectionLength).Insert(insertionPoint, snippet);
            text.Text = updated;
            text.SelectionStart = Math.Clamp(insertionPoint + snippet.Length - caretOffsetFromEnd, 0, updated.Length);
            text.SelectionLength = 0;
            text.Focus();
        }
        // Whitespace-only text is replaced outright by the template. Otherwise the template goes
        // on a new line at the caret, replacing any selection. The edited word fills the root slot
        // of the template.
        void InsertTemplate()
        {
            var template = "前缀-（含义）＋" + word + "（核心义）→整词理解";
            if (string.IsNullOrWhiteSpace(text.Text)) text.Text = template;
            else InsertSnippet("\n" + template);
            text.Focus();
        }
        // 词根词缀积木拆解辅助面板（词根词缀类型最适用；在正文上方放常用片段与插入按钮）
        var helperRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        helperRow.Children.Add(CreateHelperButton("插入拆解模板", "插入「前缀-（意思）＋词根（意思）→整词意思」标准格式",
            InsertTemplate));
        helperRow.Children.Add(CreateHelperButton("＋", "插入拆解加号", () => InsertSnippet("＋")));
        helperRow.Children.Add(CreateHelperButton("（）", "插入中文注释括号", () => InsertSnippet("（）", 1)));
        helperRow.Children.Add(CreateHelperButton("→", "插入推导箭头", () => InsertSnippet("→")));
        var hintLabel = InputDialog.Text("按「部件（意思）＋部件（意思）→整词意思」书写，将自动渲染为可点击的词根积木", true);
        hintLabel.FontSize = 11; hintLabel.VerticalAlignment = VerticalAlignment.Center;
        hintLabel.Margin = new Thickness(2, 0, 0, 4);
        helperRow.Children.Add(hintLabel);
        Grid.SetRow(helperRow, 1);
        body.Children.Add(helperRow);
        Grid.SetRow(text, 2);
        body.Children.Add(text);
        dialog.RegisterName("MnemonicText", text);
        dialog.RegisterName("MnemonicType", type);

        var previewWrap = new WrapPanel();
        var previewCard = new Border { Margin = new Thickness(0, 9, 0, 0), Padding = new Thickness(10, 7, 10, 7),
            CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1),
            Child = previewWrap, Visibility = Visibility.Collapsed };
        previewCard.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
        previewCard.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
        Grid.SetRow(previewCard, 3);
        body.Children.Add(previewCard);

        // Keeps the description, helper row and preview card in step with the current type and
        // text. It is rerun from scratch each time, clearing the preview before rebuilding it.
        void RefreshPreview()
        {
            var selectedType = type.SelectedItem as string;
            guidance.Text = MnemonicTypes.Description(selectedType);
            // The type is normalized before comparison, so only values that normalize to 词根词缀 or
            // 派生 show the helper row and preview. Any other type hides both and returns here.
            var isCompound = MnemonicTypes.Normalize(selectedType) is "词根词缀" or "派生";
            helperRow.Visibility = isCompound ? Visibility.Visible : Visibility.Collapsed;
            previewWrap.Children.Clear();
            if (!isCompound) { previewCard.Visibility = Visibility.Collapsed; return; }
            var analysis = MnemonicParts.Analyze(word, selectedType!, text.Text ?? "", wordPrimaryPos: primaryPos);
            // With no breakdowns the card still shows, holding a written example of the expected
            // format instead of chips.
            if (analysis.Breakdowns.Count == 0)
            {
                var empty = InputDialog.Text("拆解预览：写成「re-（再次）＋view（看）→回头再看」即可实时预览彩色词根积木", true);
                empty.FontSize = 11;
                previewWrap.Children.Add(empty);
                previewCard.Visibility = Visibility.Visible;
                return;
            }
            var title = new TextBlock
            {
                Text = "实时预览：", FontSize = 11, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 3),
                Foreground = ThemeManager.Res("AccentDeepBrush", "#0A7FB3", "#67D2FF")
            };
            previewWrap.Children.Add(title);
            // Only the first breakdown is drawn, even if Analyze returns several. Parts A, B, C
            // render as the title, then A ＋ B ＋ C, then → and the explanation.
            var primary = analysis.Breakdowns[0];
            for (var index = 0; index < primary.Parts.Count; index++)
            {
                if (index > 0)
                    previewWrap.Children.Add(new TextBlock
                    {
                        Text = "＋", FontSize = 12, FontWeight = FontWeights.Bold,
                        Foreground = ThemeManager.Hex("#6CA9CC"),
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 3, 3)
                    });
                var part = primary.Parts[index];
                var inner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                inner.Children.Add(new TextBlock
                {
                    Text = part.Form, FontSize = 12, FontWeight = FontWeights.Bold,
                    Foreground = ThemeManager.Res("AccentDeepBrush", "#0A7FB3", "#67D2FF"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The role badge and the meaning gloss are each added only when non-blank, so a
                // part with neither shows as a bare form chip.
                if (!string.IsNullOrWhiteSpace(part.Role))
                    inner.Children.Add(MainWindow.BuildMorphemeRoleBadge(part.Role!, 9));
                if (!string.IsNullOrWhiteSpace(part.Meaning))
                {
                    var meaning = new TextBlock
                    {
                        Text = " " + part.Meaning, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center
                    };
                    meaning.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                    inner.Children.Add(meaning);
                }
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1),
                    Padding = new Thickness(7, 2.5, 7, 2.5), Margin = new Thickness(0, 0, 0, 3),
                    Child = inner
                };
                chip.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
                chip.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
                previewWrap.Children.Add(chip);
            }
            previewWrap.Children.Add(new TextBlock
            {
                Text = "→", FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = ThemeManager.Hex("#6CA9CC"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 5, 3)
            });
            var explanation = new TextBlock
            {
                Text = primary.Explanation, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 3)
            };
            explanation.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
            previewWrap.Children.Add(explanation);
            previewCard.Visibility = Visibility.Visible;
        }
        // Neither event fires for the selection and text set before these subscriptions. The
        // direct call below therefore draws the opening state.
        type.SelectionChanged += (_, _) => RefreshPreview();
        text.TextChanged += (_, _) => RefreshPreview();

        RefreshPreview();

        var status = InputDialog.Text("保存到本地后可离线查看。联网查词时优先显示云端助记；同步到墨墨也会保留本地副本。", true);
        status.Margin = new Thickness(0, 10, 0, 11);
        Grid.SetRow(status, 4);
        body.Children.Add(status);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        Grid.SetRow(buttons, 5);
        body.Children.Add(buttons);
        var cancel = new Button { Content = "取消", Margin = new Thickness(0, 0, 8, 0) };
        buttons.Children.Add(cancel);
        // Unlike the optional lookup above, FindResource throws if the PillButton or AccentButton
        // style is missing. IsDefault fires this button on Enter only while focus is outside the
        // editor, whose AcceptsReturn takes Enter as a newline.
        var local = new Button { Content = "保存到本地", Margin = new Thickness(0, 0, 8, 0), IsDefault = true,
            Style = (Style)System.Windows.Application.Current.FindResource("PillButton") };
        buttons.Children.Add(local);
        dialog.RegisterName("SaveMnemonicLocal", local);
        // When canSync is false the sync button is collapsed, leaving local save as the only save
        // path.
        var cloud = new Button { Content = "同步到墨墨", Style = (Style)System.Windows.Application.Current.FindResource("AccentButton"),
            Visibility = canSync ? Visibility.Visible : Visibility.Collapsed };
        buttons.Children.Add(cloud);
        dialog.RegisterName("SaveMnemonicCloud", cloud);
        InputDialog.SetBody(dialog, body);
        var busy = false;
        // While a save is awaited, every close attempt, including the title-bar close, is
        // cancelled, so the window stays until the delegate finishes.
        dialog.Closing += (_, e) => { if (busy) e.Cancel = true; };
        cancel.Click += (_, _) => dialog.Close();
        // Validates before saving. Blank text and a missing or disallowed type each leave a
        // message in the status line and return without calling save. Otherwise it disables the
        // body and awaits the delegate.
        async Task SaveAsync(bool sync)
        {
            if (string.IsNullOrWhiteSpace(text.Text)) { status.Text = "请先填写助记内容。"; return; }
            if (type.SelectedItem is not string selectedType || !MnemonicTypes.IsAllowed(selectedType))
            {
                status.Text = "请选择助记类型。";
                return;
            }
            busy = true; body.IsEnabled = false;
            status.Text = sync ? "正在保存并同步到墨墨…" : "正在保存本地助记…";
            // busy is cleared before Close so the Closing handler lets this close through. Known
            // error types show their own message; any other exception shows a generic retry text.
            // The finally block re-enables the body after a failure so the user can retry.
            try { await save(selectedType, text.Text.Trim(), sync); busy = false; dialog.Close(); }
            catch (Exception error) when (error is MemoLex.Services.MaiMemoException or ArgumentException or IOException)
            { status.Text = error.Message; }
            catch { status.Text = "未能保存助记，请稍后重试。"; }
            finally { busy = false; body.IsEnabled = true; }
        }
        // Both buttons share SaveAsync; only the sync flag passed to the delegate differs.
        local.Click += async (_, _) => await SaveAsync(false);
        cloud.Click += async (_, _) => await SaveAsync(true);
        return dialog;
    }
}
