/*
 * Builds the window's cloud-notepad editing flow and renders a word's stored mnemonic notes as
 * cards, each with a clickable morpheme-chip row for every root breakdown. EditNotepadButton_Click
 * fetches the full notepad, caches it, and opens a modal editor. Its callbacks apply saved
 * snapshots, load words, delete the notepad, and start a flashcard self-test whose progress is
 * stored per notepad. RenderNotes normalizes each note's type, splits the note into breakdowns and
 * remaining text, and lays out a header, chip rows and text. BuildMnemonicParts creates every chip
 * control and a collapsed word-family drawer, storing them in a ChipPanel whose handlers react to
 * later clicks. MnemonicAccountKey scopes mnemonic, flashcard and mistake lookups to the signed-in
 * account.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow : Window
{
    /// <summary>
    /// The editor is shown with ShowDialog, which is modal, so the outer finally runs only after
    /// the editor closes. It then clears _adding, releases the busy state and refreshes membership,
    /// whether the fetch failed or not.
    /// </summary>
    private async void EditNotepadButton_Click(object sender, RoutedEventArgs e)
    {
        // An add or refresh already in progress, or a combo selection that is not a CloudNotepad,
        // returns before any flag is set. This keeps the running operation's flags from being
        // reset by this call.
        if (_adding || _refreshing || NotepadCombo.SelectedItem is not CloudNotepad notepad) return;
        _adding = true;
        SetCloudWriteBusy(true); AddButton.IsEnabled = false;
        try
        {
            // The inner try reports fetch and editor errors through ShowError, and the outer
            // finally still restores the flags afterwards.
            try
            {
                // Only the combo item's Id is used. The notepad returned by the API is what gets
                // cached and handed to the editor.
                var full = await _api.GetNotepadAsync(notepad.Id);
                CacheNotepad(full);
                NotepadEditor.Build(this, full, _api,
                    updated =>
                    {
                        // Runs each time the editor saves. The updated notepad replaces the
                        // window's copy before the status line is set.
                        ApplyNotepadSnapshot(updated);
                        StatusText.Text = "云词本修改已保存。";
                    },
                    _dictionary,
                    word => LoadWordAsync(word, true, true, null, false, false, true),
                    RemoveNotepadSnapshot,
                    ConfirmNotepadDeletion,
                    _onlineDictionary,
                    (ownerDialog, words, persist) =>
                    {
                        // Flashcard progress is saved under a key built from the notepad's id, so
                        // each notepad resumes its own session. For example, id 42 gives the key
                        // "notepad:42" in the profile directory.
                        var scopeKey = "notepad:" + full.Id;
                        // When persist is false, no saved progress is loaded and the session
                        // starts fresh. The persist flag is also passed through to the flashcard
                        // dialog.
                        var saved = persist
                            ? FlashcardProgressStore.Load(_tokens.ProfileDirectory, scopeKey) : null;
                        // The card hint is the text of the word's first stored mnemonic for the
                        // current account, or null when the word has none.
                        StubbornFlashcards.Build(ownerDialog, words, _dictionary,
                            _onlineDictionary,
                            word => _mnemonics.Get(word, MnemonicAccountKey).FirstOrDefault()?.Text,
                            saved,
                            snapshot => FlashcardProgressStore.Save(
                                _tokens.ProfileDirectory, scopeKey, snapshot),
                            () => FlashcardProgressStore.Remove(
                                _tokens.ProfileDirectory, scopeKey),
                            persist,
                            title: full.Title + " · 卡片自测",
                            speak: (w, accent) => PlaySpeechAsync(w, accent),
                            getMnemonics: w => _mnemonics.Get(w, MnemonicAccountKey),
                            mnemonicStore: _mnemonics,
                            preferences: _preferences,
                            spellingMistakes: _spellingMistakes,
                            contextSentences: _contextSentences,
                            accountKey: MnemonicAccountKey,
                            mistakeBook: _mistakeBook).ShowDialog();
                        // This runs only after the modal flashcard dialog closes, so the
                        // context-review buttons reflect whatever that session recorded.
                        UpdateContextReviewButtons();
                    }).ShowDialog();
            }
            catch (Exception error) { ShowError(error); }
        }
        finally { _adding = false; SetCloudWriteBusy(false); await UpdateMembershipAsync(); }
    }

    /// <summary>
    /// The key is non-null only when the cached credential key equals the token store's key and an
    /// account is active. It then combines the account id and the credential key with a colon
    /// between them.
    /// </summary>
    private string? MnemonicAccountKey =>
        _accountCredentialKey is not null &&
        _accountCredentialKey == _tokens.CredentialKey &&
        _tokens.ActiveAccount is { } account
            ? account.Id + ":" + _accountCredentialKey
            : null;

    /// <summary>
    /// Builds one card per note. When cloud is false, cloud-origin notes are labelled as offline
    /// copies.
    /// </summary>
    private void RenderNotes(
        string word,
        IReadOnlyList<StoredMnemonic> notes,
        bool cloud = false)
    {
        // A slower previous lookup must never paint notes under a different word.
        if (word != _word) return;
        // The with-expression builds normalized copies and leaves the caller's list unchanged.
        // _displayedNotes keeps these copies, and the edit buttons capture them.
        _displayedNotes = notes.Select(note => note with
        {
            NoteType = MnemonicTypes.Normalize(note.NoteType),
        }).ToArray();
        // The panel is cleared even when notes is empty. EditNotesButton still depends only on
        // whether the word is valid, so a word with no notes can still be edited.
        NotesPanel.Children.Clear();
        EditNotesButton.IsEnabled = ValidWord(word);
        foreach (var note in _displayedNotes)
        {
            var block = new StackPanel();
            // The dictionary lookup may return null, in which case null is passed to
            // ExtractPrimaryPos. The lookup is repeated for every note of the same word.
            var headwordPos = MnemonicParts.ExtractPrimaryPos(
                _dictionary.Lookup(word)?.DisplayMeaning);
            // Analyze splits the note text into root breakdowns plus leftover prose. The callback
            // asks the mnemonic store for at most 3 example words per morpheme form and meaning.
            var analysis = MnemonicParts.Analyze(
                word,
                note.NoteType,
                note.Text,
                (form, meaning, current) => _mnemonics.FindMorphemeExamples(
                    form, meaning, current, 3),
                headwordPos);
            var hasBreakdown = analysis.Breakdowns.Count > 0;
            // A card with a breakdown gets a 6-unit gap below its header; a plain note gets 4.
            var header = new Grid
            {
                Margin = new Thickness(0, 0, 0, hasBreakdown ? 6 : 4),
            };
            // Column 0 stretches for the source label, and column 1 sizes to the action buttons
            // set into it below.
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Any origin other than "cloud" is labelled local. A cloud note is shown as online
            // only when this render was called with cloud set to true.
            var source = note.Origin == "cloud"
                ? (cloud ? "云端助记" : "云端助记（离线）")
                : "本地助记";
            header.Children.Add(new TextBlock
            {
                Text = hasBreakdown ? "词根拆解 · " + source : source,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#5B7A91"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.VerticalAlignment = VerticalAlignment.Center;
            // The badge shows the normalized note type, not the raw stored value.
            actions.Children.Add(new Border
            {
                Background = Brush("#DDF2FF"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 1.5, 7, 1.5),
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = note.NoteType,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("#0B84BD"),
                },
            });
            // The root-affix guide link appears only on notes that produced at least one
            // breakdown.
            if (hasBreakdown)
            {
                var guide = new Button
                {
                    Content = "词根入门",
                    FontSize = 11,
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(0, 0, 2, 0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = Brush("#0B84BD"),
                    ToolTip = "不熟悉词根词缀？点此查看零基础入门与高频词根速查",
                };
                guide.Click += (_, _) => OpenRootAffixGuide();
                actions.Children.Add(guide);
            }
            var edit = new Button
            {
                Content = "编辑",
                FontSize = 11,
                Padding = new Thickness(6, 2, 6, 2),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Brush("#5B7A91"),
            };
            // The editor receives the normalized copy of the note captured in this loop iteration.
            edit.Click += (_, _) => OpenMnemonicEditor(note);
            actions.Children.Add(edit);
            Grid.SetColumn(actions, 1);
            header.Children.Add(actions);
            block.Children.Add(header);
            // Each breakdown gets its own chip row, and rows after the first get a 6-unit top
            // margin to separate them.
            for (var i = 0; i < analysis.Breakdowns.Count; i++)
            {
                var parts = BuildMnemonicParts(word, analysis.Breakdowns[i]);
                if (i > 0) parts.Margin = new Thickness(0, 6, 0, 0);
                block.Children.Add(parts);
            }
            // Leftover prose is shown smaller under a breakdown (13 pt, line height 21) than as a
            // plain note (14.5 pt, line height 24).
            if (!string.IsNullOrWhiteSpace(analysis.RemainingText))
            {
                var text = BuildSentenceText(
                    analysis.RemainingText, EmptyMatches, word,
                    hasBreakdown ? 13.0 : 14.5, true);
                text.LineHeight = hasBreakdown ? 21 : 24;
                text.FontFamily = FontFamily;
                if (hasBreakdown)
                {
                    var ruledText = new Border
                    {
                        Margin = new Thickness(0, 7, 0, 0),
                        Padding = new Thickness(0, 6, 0, 0),
                        BorderThickness = new Thickness(0, 1, 0, 0),
                        Child = text,
                    };
                    // A resource reference, rather than a fixed brush, lets the rule line follow
                    // theme resource changes.
                    ruledText.SetResourceReference(Border.BorderBrushProperty, "RuleBrush");
                    block.Children.Add(ruledText);
                }
                else
                {
                    text.Margin = new Thickness(0, 2, 0, 0);
                    block.Children.Add(text);
                }
            }
            var card = new Border
            {
                Child = block,
                Padding = new Thickness(13, 10, 13, 10),
                Margin = new Thickness(0, 6, 0, 0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
            };
            // The card brushes are also resource references, so existing cards recolor when the
            // theme changes.
            card.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            NotesPanel.Children.Add(card);
        }
        // The reveal animation runs only when at least one card was added.
        if (_displayedNotes.Length > 0) UiMotion.Reveal(NotesPanel, 4);
    }

    /// <summary>
    /// Returns a chip row with the collapsed family drawer beneath it. All interactive state lives
    /// in a ChipPanel that the chip and whole-word handlers share.
    /// </summary>
    private FrameworkElement BuildMnemonicParts(
        string currentWord,
        MnemonicBreakdown breakdown)
    {
        var panel = new ChipPanel
        {
            Owner = this,
            currentWord = currentWord,
            breakdown = breakdown,
        };
        // TryFindResource gives null when a key is missing, so chips and pills fall back to the
        // default button style.
        var chipStyle =
            Application.Current?.TryFindResource("MorphemeChipButton") as Style;
        panel.pillStyle =
            Application.Current?.TryFindResource("PillButton") as Style;
        var root = new StackPanel();
        var row = new MorphemeWrapPanel
        {
            HorizontalSpacing = 7,
            VerticalSpacing = 8,
            ExpandLastChild = true,
            LastChildMinWidth = 190,
        };
        panel.detail = new TextBlock
        {
            Text = breakdown.Explanation,
            FontSize = 12.5,
            LineHeight = 19,
            TextWrapping = TextWrapping.Wrap,
        };
        panel.detail.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
        panel.beginnerInfo = new Border
        {
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(9, 6, 9, 6),
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(0.8),
            Visibility = Visibility.Collapsed,
        };
        panel.beginnerInfo.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        panel.beginnerInfo.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        panel.beginnerInfoStack = new StackPanel();
        panel.beginnerInfo.Child = panel.beginnerInfoStack;
        panel.cognatesRow = new WrapPanel
        {
            Margin = new Thickness(0, 7, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        // Picks the part that best represents the root. Only parts with a meaning and a reported
        // length of at least 2 qualify. A part with a gloss wins first, then one with a guide
        // entry, then the longest. For example, "re" (length 2, no gloss) loses to "spect" (length
        // 5, with gloss). If nothing qualifies, the tuple's default value is stored, with a null
        // part.
        panel.primaryRootCandidate = breakdown.Parts
            .Where(p => p.Meaning.Length > 0)
            .Select<MnemonicPart, (MnemonicPart part, int len, bool hasGloss)>(
                panel.CreateRootCandidate)
            .Where(x => x.len >= 2)
            .OrderByDescending(x => x.hasGloss)
            .ThenByDescending(x => x.part.GuideEntryId is not null)
            .ThenByDescending(x => x.len)
            .FirstOrDefault();
        panel.familyDrawer = new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(12, 10, 12, 8),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed,
        };
        panel.familyDrawer.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        panel.familyDrawer.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var drawerStack = new StackPanel();
        var drawerHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
        panel.familyPracticeBtn = new Button
        {
            Content = "练这组",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(8, 0, 0, 0),
            Visibility = Visibility.Collapsed,
            ToolTip = "把这组同根词放在一起对比词缀并做辨析小测",
        };
        // The accent style is applied only if the resource exists; otherwise the button keeps its
        // default look.
        if (Application.Current?.TryFindResource("AccentButton") is Style accentStyle)
            panel.familyPracticeBtn.Style = accentStyle;
        // The practice button is docked right and added before the header text. DockPanel's last
        // child fills the remaining space, so the header takes the rest of the row.
        DockPanel.SetDock(panel.familyPracticeBtn, Dock.Right);
        drawerHeader.Children.Add(panel.familyPracticeBtn);
        panel.familyHeader = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        panel.familyHeader.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
        drawerHeader.Children.Add(panel.familyHeader);
        panel.familyWrap = new WrapPanel();
        drawerStack.Children.Add(drawerHeader);
        drawerStack.Children.Add(panel.familyWrap);
        panel.familyDrawer.Child = drawerStack;
        // buttons is keyed by the part's index in breakdown.Parts, and selected holds those same
        // indices.
        panel.buttons = new Dictionary<int, (Button button, MnemonicPart part)>();
        panel.selected = new System.Collections.Generic.HashSet<int>();
        panel.expandedFamilyKey = null;
        panel.expandedFamilyPart = null;
        panel.familyPracticeBtn.Click += panel.OnFamilyPracticeClick;
        for (var i = 0; i < breakdown.Parts.Count; i++)
        {
            // A handler is created for every part, but only parts with a meaning attach it to a
            // chip.
            var handler = new ChipSelectHandler { Owner = panel };
            // A "＋" separator goes before every part except the first, including parts that have
            // no meaning.
            if (i > 0)
                row.Children.Add(new TextBlock
                {
                    Text = "＋",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brush("#6CA9CC"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            var part = breakdown.Parts[i];
            // A part with an empty meaning becomes a muted, non-clickable box and is left out of
            // buttons, so the keys can have gaps. For example, parts 0, 1 and 2 where part 1 has
            // no meaning give keys 0 and 2.
            if (part.Meaning.Length == 0)
            {
                var neutral = new Border
                {
                    Padding = new Thickness(11, 7, 11, 7),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(10),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = part.Form,
                        FontSize = 14.5,
                        FontWeight = FontWeights.Bold,
                    },
                };
                neutral.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                neutral.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                ((TextBlock)neutral.Child).SetResourceReference(
                    TextBlock.ForegroundProperty, "MutedBrush");
                row.Children.Add(neutral);
                continue;
            }
            // The handler's choice is the same index under which the chip is stored in buttons.
            handler.choice = i;
            var column = new StackPanel { Orientation = Orientation.Vertical };
            var morphemeRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var morphemeText = new TextBlock
            {
                Text = part.Form,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            morphemeText.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            morphemeRow.Children.Add(morphemeText);
            if (!string.IsNullOrWhiteSpace(part.Role))
                morphemeRow.Children.Add(BuildMorphemeRoleBadge(part.Role, 9.5));
            var meaning = new TextBlock
            {
                Text = part.Meaning,
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 195,
            };
            meaning.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            column.Children.Add(morphemeRow);
            column.Children.Add(meaning);
            var chip = new Button
            {
                Content = column,
                Style = chipStyle,
                BorderBrush = Brush("#38B8F6"),
                BorderThickness = new Thickness(1.3),
                Effect = CreateShadowEffect(0.11),
                ToolTip = part.FocusExplanation ?? part.Meaning,
                VerticalAlignment = VerticalAlignment.Center,
            };
            handler.chip = chip;
            chip.SetResourceReference(Control.BackgroundProperty, "PillBgBrush");
            // Screen readers announce the morpheme form together with a hint that the chip can be
            // clicked.
            AutomationProperties.SetName(chip, part.Form + "，点击查看或组合构词含义");
            panel.buttons.Add(i, (chip, part));
            row.Children.Add(chip);
            chip.Click += handler.OnChipClick;
        }

        // The arrow leads to the whole-word box, which holds the detail text, the beginner info
        // and the cognates row.
        row.Children.Add(new TextBlock
        {
            Text = "→",
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("#6CA9CC"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var wholeStack = new StackPanel { Orientation = Orientation.Vertical };
        var wordText = breakdown.Word;
        // The word label is added only when the breakdown carries a non-empty word.
        if (wordText is not null && wordText.Length > 0)
        {
            var wordLabel = new TextBlock
            {
                Text = wordText,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 1),
            };
            wordLabel.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
            wholeStack.Children.Add(wordLabel);
        }
        wholeStack.Children.Add(panel.detail);
        wholeStack.Children.Add(panel.beginnerInfo);
        wholeStack.Children.Add(panel.cognatesRow);
        // A left-click on this box goes to the panel's whole-word handler.
        var whole = new Border
        {
            Padding = new Thickness(11, 6, 11, 6),
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            ToolTip = "点击还原完整构词解释",
            Child = wholeStack,
        };
        whole.SetResourceReference(Border.BackgroundProperty, "AccentWashBrush");
        whole.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
        whole.MouseLeftButtonUp += panel.OnWholeWordMouseUp;
        row.Children.Add(whole);
        // RefreshChips is called only after the loop, when every chip is registered in buttons, so
        // the initial state covers all of them.
        panel.RefreshChips(null, false);
        root.Children.Add(row);
        root.Children.Add(panel.familyDrawer);
        return root;
    }

    private sealed partial class ChipPanel
    {
        /// <summary>
        /// BuildMnemonicParts fills these public fields through an object initializer and direct
        /// assignments before any handler can run. null! marks the fields that are always assigned
        /// before use.
        /// </summary>
        public MainWindow Owner = null!;
        public string currentWord = "";
        public MnemonicBreakdown breakdown = null!;
        public Style? pillStyle;
        public TextBlock detail = null!;
        public Border beginnerInfo = null!;
        public StackPanel beginnerInfoStack = null!;
        public WrapPanel cognatesRow = null!;
        /// <summary>
        /// This holds the default tuple, with a null part, when no breakdown part qualified as a
        /// root.
        /// </summary>
        public (MnemonicPart part, int len, bool hasGloss) primaryRootCandidate;
        public Border familyDrawer = null!;
        public Button familyPracticeBtn = null!;
        public TextBlock familyHeader = null!;
        public WrapPanel familyWrap = null!;
        public Dictionary<int, (Button button, MnemonicPart part)> buttons = null!;
        public System.Collections.Generic.HashSet<int> selected = null!;
        /// <summary>
        /// BuildMnemonicParts starts both of these fields as null.
        /// </summary>
        public string? expandedFamilyKey;
        public MnemonicPart? expandedFamilyPart;
    }
}
