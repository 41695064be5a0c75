/*
 * Rebuilds a word-breakdown chip panel from the set of selected chip indices and saves edited
 * mnemonic notes. ToggleChoice and OnWholeWordMouseUp change `selected` and then call
 * RefreshChips, which rebuilds the detail text, beginner info and button rows from that set alone.
 * When nothing or everything is selected it shows the whole-word view; otherwise it shows focused
 * explanations, example words and family, practice and guide buttons. Small handler classes hold
 * the part, word or id that a button needs and route its click back to ChipPanel or MainWindow.
 * IsCurrentLookupRequest guards note results, and MnemonicEditorContext.SaveNote persists an edit,
 * drops the cached cloud entry and re-renders the notes if the word is still shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;

namespace MemoLex
{
    public partial class MainWindow : Window
    {
        private sealed partial class ChipPanel
        {
            /// <summary>
            /// clickedChip, when non-null, gets a pop animation, and animate controls whether the
            /// detail text is revealed again; every call rebuilds all dynamic content, so it is
            /// safe to call after any selection change.
            /// </summary>
            internal void RefreshChips(Button? clickedChip, bool animate = true)
            {
                // An empty selection and a full selection both mean the whole-word view, so with 3
                // chips {0,1,2} renders exactly like {}.
                bool showAll = selected.Count == 0 || selected.Count == buttons.Count;

                // Everything built by an earlier call is cleared and collapsed first, and the
                // family drawer is closed with its key reset, so a drawer opened for a previous
                // selection never stays visible.
                cognatesRow.Children.Clear();
                cognatesRow.Visibility = Visibility.Collapsed;
                beginnerInfoStack.Children.Clear();
                beginnerInfo.Visibility = Visibility.Collapsed;
                familyDrawer.Visibility = Visibility.Collapsed;
                expandedFamilyKey = null;

                if (showAll)
                {
                    detail.Text = breakdown.Explanation;

                    // "点积木看详解" label
                    var label = new TextBlock { Text = "点积木看详解", FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 3) };
                    label.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
                    cognatesRow.Children.Add(label);

                    // Primary same-root family button (bold).
                    var rootPart = primaryRootCandidate.Item1;
                    // Item2 of the candidate tuple appears in parentheses after the root form;
                    // with no candidate part, only the hint label is shown.
                    if (rootPart != null)
                    {
                        // One handler object captures the part, so the family button and the
                        // practice button act on the same morpheme.
                        var rootHandlers = new PartClickHandlers { Part = rootPart, Owner = this };
                        var rootBtn = new Button
                        {
                            Content = $"「{rootPart.Form}」同根词 ({primaryRootCandidate.Item2}) →",
                            FontSize = 11,
                            FontWeight = FontWeights.SemiBold,
                            Padding = new Thickness(8, 2, 8, 2),
                            Margin = new Thickness(0, 0, 5, 3),
                            ToolTip = $"查看共用「{rootPart.Form}（{rootPart.Meaning}）」的同源词家族"
                        };
                        if (pillStyle != null) rootBtn.Style = pillStyle;
                        rootBtn.Click += rootHandlers.OnPartClick;
                        cognatesRow.Children.Add(rootBtn);

                        // "练这组" button when the group can be practised.
                        if (MorphemeGroupPractice.Build(Owner._mnemonics, rootPart.Form, rootPart.Meaning, currentWord, LookupMeaning, Owner.BuildPriorityWordSet(), 6) != null)
                        {
                            // Build is used only as a test with a limit of 6: its result is
                            // discarded, and the button appears only when it returns non-null; the
                            // session itself is opened later by OpenMorphemePractice.
                            var practiceBtn = new Button
                            {
                                Content = "练这组",
                                FontSize = 11,
                                FontWeight = FontWeights.SemiBold,
                                Padding = new Thickness(9, 2, 9, 2),
                                Margin = new Thickness(0, 0, 4, 3),
                                ToolTip = "把这组同根词放在一起对比词缀并做辨析小测"
                            };
                            // If the app has no AccentButton style, or there is no current
                            // Application, the pattern fails and the button keeps its default
                            // style.
                            if (Application.Current?.TryFindResource("AccentButton") is Style primaryStyle)
                                practiceBtn.Style = primaryStyle;
                            practiceBtn.Click += rootHandlers.OnPracticeClick;
                            cognatesRow.Children.Add(practiceBtn);
                        }
                    }

                    // The hint label is always added in this branch, so the row is always shown in
                    // whole-word mode.
                    cognatesRow.Visibility = Visibility.Visible;
                }
                else
                {
                    // Indices are sorted so the detail lines follow chip order, not click order,
                    // and indices missing from buttons are dropped so GetPart's indexer cannot
                    // throw; selected {2,0} gives the line for chip 0, then chip 2.
                    var selectedParts = selected.OrderBy(i => i).Where(buttons.ContainsKey).Select(GetPart).ToArray();
                    // Each part contributes its focused explanation, or "form · meaning" when it
                    // has none.
                    detail.Text = string.Join("\n", selectedParts.Select(p => p.FocusExplanation ?? p.Form + " · " + p.Meaning));

                    // Beginner notes are shown only when exactly one chip is focused.
                    if (selectedParts.Length == 1)
                    {
                        var p = selectedParts[0];

                        // Beginner semantic role, spelling variants and tip.
                        if (!string.IsNullOrWhiteSpace(p.RoleHint))
                        {
                            var roleText = new TextBlock { Text = p.RoleHint, FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                            roleText.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
                            beginnerInfoStack.Children.Add(roleText);
                        }
                        if (!string.IsNullOrWhiteSpace(p.VariantSummary))
                        {
                            var variantText = new TextBlock { Text = "常见拼写变体：" + p.VariantSummary, FontSize = 11, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
                            variantText.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                            beginnerInfoStack.Children.Add(variantText);
                        }
                        if (!string.IsNullOrWhiteSpace(p.BeginnerTip))
                        {
                            var tipText = new TextBlock { Text = "入门记法：" + p.BeginnerTip, FontSize = 11.5, LineHeight = 17.5, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
                            tipText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                            beginnerInfoStack.Children.Add(tipText);
                        }
                        // The beginner panel stays collapsed when the part has none of the three
                        // texts.
                        if (beginnerInfoStack.Children.Count > 0)
                            beginnerInfo.Visibility = Visibility.Visible;
                    }

                    // Example-word chips (clicking one queries that word).
                    var examples = selectedParts.SelectMany(p => p.Examples ?? Array.Empty<string>())
                        .Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToArray();
                    // The example words of all selected parts are merged and deduplicated ignoring
                    // case, then capped at six, so "Port" and "port" give a single chip.
                    if (examples.Length > 0)
                    {
                        var exLabel = new TextBlock { Text = "同根词：", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 4) };
                        exLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                        cognatesRow.Children.Add(exLabel);
                        foreach (var ex in examples)
                        {
                            // A per-iteration copy is stored in each chip's own handler, so each
                            // chip loads its own word.
                            var target = ex;
                            var wordHandler = new WordClickHandler { Owner = this, target = target };
                            var exBtn = new Button
                            {
                                Content = target,
                                FontSize = 11,
                                Padding = new Thickness(8, 2.5, 8, 2.5),
                                Margin = new Thickness(0, 0, 5, 4),
                                ToolTip = "点击查询「" + target + "」"
                            };
                            if (pillStyle != null) exBtn.Style = pillStyle;
                            exBtn.Click += wordHandler.OnWordClick;
                            cognatesRow.Children.Add(exBtn);
                        }
                    }

                    // Family button + "练这组" when the chosen morpheme belongs to a same-root family.
                    if (selectedParts.Length == 1)
                    {
                        // The single focused part is held by one handler object, which the family,
                        // practice and guide buttons share.
                        var primaryHandlers = new PrimaryClickHandlers { primary = selectedParts[0], Owner = this };
                        var primary = primaryHandlers.primary;
                        // The current word is passed in, and the family and practice buttons
                        // appear only when the count is positive.
                        int count = Owner._mnemonics.CountMorphemeFamily(primary.Form, primary.Meaning, currentWord);
                        if (count > 0)
                        {
                            // The button opens the same-root family drawer.
                            var familyBtn = new Button { Content = $"同根词家族 ({count}) →", FontSize = 11, FontWeight = FontWeights.SemiBold, Padding = new Thickness(9, 2.5, 9, 2.5), Margin = new Thickness(2, 0, 0, 4) };
                            if (pillStyle != null) familyBtn.Style = pillStyle;
                            familyBtn.Click += primaryHandlers.OnPrimaryClick;
                            cognatesRow.Children.Add(familyBtn);
                            // The same non-null test as in the whole-word branch decides whether
                            // the practice button appears, this time with the practice meaning
                            // lookup.
                            if (MorphemeGroupPractice.Build(Owner._mnemonics, primary.Form, primary.Meaning, currentWord, LookupMeaningForPractice, Owner.BuildPriorityWordSet(), 6) != null)
                            {
                                var practiceBtn = new Button
                                {
                                    Content = "练这组",
                                    FontSize = 11,
                                    FontWeight = FontWeights.SemiBold,
                                    Padding = new Thickness(10, 2.5, 10, 2.5),
                                    Margin = new Thickness(5, 0, 0, 4),
                                    ToolTip = "把这组同根词放在一起对比词缀并做辨析小测"
                                };
                                if (Application.Current?.TryFindResource("AccentButton") is Style primaryStyle)
                                    practiceBtn.Style = primaryStyle;
                                practiceBtn.Click += primaryHandlers.OnPrimaryPracticeClick;
                                cognatesRow.Children.Add(practiceBtn);
                            }
                        }

                        // The guide button does not depend on the family count; it needs only a
                        // non-blank guide id.
                        if (!string.IsNullOrWhiteSpace(primary.GuideEntryId))
                        {
                            // The guide handler reaches MainWindow through the shared primary
                            // handler, as Parent.Owner.Owner.
                            var guideHandler = new GuideClickHandler { guideId = primary.GuideEntryId, Parent = primaryHandlers };
                            var guideBtn = new Button { Content = "入门速查", FontSize = 11, Padding = new Thickness(8, 2.5, 8, 2.5), Margin = new Thickness(5, 0, 0, 4), ToolTip = "在词根词缀入门手册中查看完整详解与例词" };
                            if (pillStyle != null) guideBtn.Style = pillStyle;
                            guideBtn.Click += guideHandler.OnGuideClick;
                            cognatesRow.Children.Add(guideBtn);
                        }
                    }

                    // The row can stay collapsed here when there are no examples, no family and no
                    // guide id.
                    if (cognatesRow.Children.Count > 0)
                        cognatesRow.Visibility = Visibility.Visible;
                }

                // Swap chip colours to mirror the selection / all-active state.
                foreach (var (index, (btn, _)) in buttons)
                {
                    // In whole-word mode every chip is active but none is a focus chip; in a
                    // partial selection the selected chips are focus chips and the rest are
                    // inactive.
                    bool active = showAll || selected.Contains(index);
                    bool isFocus = !showAll && selected.Contains(index);
                    // Focus chips get the selected background, active non-focus chips the pill
                    // background, and inactive chips the plain surface.
                    btn.SetResourceReference(Control.BackgroundProperty, active ? (isFocus ? "SelectedBgBrush" : "PillBgBrush") : "SurfaceBrush");
                    // Only the inactive border colour depends on the current theme.
                    btn.BorderBrush = Brush(isFocus ? "#19ACF2" : (active ? "#38B8F6" : (ThemeManager.IsDark ? "#345068" : "#C6E4F7")));
                    // Opacity is reset to 1 on every refresh, so no earlier value carries over.
                    btn.Opacity = 1;
                    // Focus chips get a stronger shadow (0.22) than other active chips (0.15), and
                    // inactive chips get none.
                    btn.Effect = active ? CreateShadowEffect(isFocus ? 0.22 : 0.15) : null;
                }

                // Feedback: pop the clicked chip and reveal the detail text.
                if (clickedChip is not null) UiMotion.Pop(clickedChip, 1.04, 180);
                if (animate) UiMotion.Reveal(detail, 3);
            }

            /// <summary>
            /// Returns null when the dictionary has no entry for the word.
            /// </summary>
            internal string? LookupMeaning(string w) => Owner._dictionary.Lookup(w)?.DisplayMeaning;

            /// <summary>
            /// Reads the part stored beside each chip button; the index must exist in buttons.
            /// </summary>
            internal MnemonicPart GetPart(int i) => buttons[i].Item2;

            /// <summary>
            /// Same lookup, passed as the meaning source when the practice button is decided in the
            /// single-chip branch.
            /// </summary>
            internal string? LookupMeaningForPractice(string w) => Owner._dictionary.Lookup(w)?.DisplayMeaning;

            /// <summary>
            /// With 3 chips: {} then click 1 gives {1}, click 2 gives {1,2}, click 1 again gives
            /// {2}, click 2 again gives {} (whole word), and adding the last missing chip also
            /// gives {}.
            /// </summary>
            internal void ToggleChoice(int choice, Button clickedChip)
            {
                var totalCount = buttons.Count;
                if (selected.Count == 0 || selected.Count == totalCount)
                {
                    selected.Clear();
                    selected.Add(choice);
                }
                else if (selected.Contains(choice))
                {
                    // Deselecting the only focused chip returns to the whole-word view instead of
                    // leaving an empty partial selection.
                    if (selected.Count == 1) selected.Clear();
                    else selected.Remove(choice);
                }
                else
                {
                    selected.Add(choice);
                    // A selection that grows to every chip is normalised to empty, which
                    // RefreshChips treats as whole-word.
                    if (selected.Count == totalCount) selected.Clear();
                }
                RefreshChips(clickedChip);
            }

            internal void OnWholeWordMouseUp(object sender, MouseButtonEventArgs e)
            {
                // A mouse-up inside the whole-word area that did not start on a Button clears a
                // partial selection; when nothing is selected, no rebuild runs.
                if (e.OriginalSource is not Button && selected.Count > 0) { selected.Clear(); RefreshChips(null); }
            }
        }

        /// <summary>
        /// Loads targetWord with the same arguments as WordClickHandler, but leaves e.Handled
        /// unset, so the click keeps routing.
        /// </summary>
        private sealed class PracticeLoadHandler
        {
            public string targetWord = null!;
            public ChipPanel Owner = null!;

            internal async void OnLoadClick(object sender, RoutedEventArgs e)
            {
                await Owner.Owner.LoadWordAsync(targetWord, true, true, null, false, false, true);
            }
        }

        private sealed class PartClickHandlers
        {
            public MnemonicPart Part = null!;
            public ChipPanel Owner = null!;

            internal void OnPartClick(object sender, RoutedEventArgs e)
            {
                // Marking the Click handled stops ancestor Click handlers from processing it as
                // well.
                e.Handled = true;
                Owner.ToggleFamilyDrawer(Part);
            }

            internal void OnPracticeClick(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                // Practice opens for this part's form and meaning, measured against the panel's
                // current word.
                Owner.Owner.OpenMorphemePractice(Part.Form, Part.Meaning, Owner.currentWord);
            }
        }

        private sealed class WordClickHandler
        {
            public string target = null!;
            public ChipPanel Owner = null!;

            internal async void OnWordClick(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                // The example word is loaded with the same arguments as the other word-load
                // handlers.
                await Owner.Owner.LoadWordAsync(target, true, true, null, false, false, true);
            }
        }

        private sealed class PrimaryClickHandlers
        {
            public MnemonicPart primary = null!;
            public ChipPanel Owner = null!;

            internal void OnPrimaryClick(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                // The drawer is toggled for the focused part, so a second click on the same family
                // button can close it.
                Owner.ToggleFamilyDrawer(primary);
            }

            internal void OnPrimaryPracticeClick(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                Owner.Owner.OpenMorphemePractice(primary.Form, primary.Meaning, Owner.currentWord);
            }
        }

        private sealed class GuideClickHandler
        {
            public string guideId = null!;
            public PrimaryClickHandlers Parent = null!;

            internal void OnGuideClick(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                // Forwards the stored guide id to MainWindow's root and affix guide.
                Parent.Owner.Owner.OpenRootAffixGuide(guideId);
            }
        }

        private sealed class ChipSelectHandler
        {
            public int choice;
            public Button chip = null!;
            public ChipPanel Owner = null!;

            internal void OnChipClick(object sender, RoutedEventArgs e)
            {
                // chip is passed through so RefreshChips can pop the exact button that was
                // clicked.
                Owner.ToggleChoice(choice, chip);
            }
        }

        /// <summary>
        /// A note result applies only if nothing changed since the request began: not
        /// cancelled, same notes version, same word, same account version and the window's
        /// credential still the active one.
        /// </summary>
        private bool IsCurrentLookupRequest(string word, int version, int accountVersion) =>
            _notesCts?.IsCancellationRequested != true
            && version == _notesVersion
            && word == _word
            && accountVersion == _accountVersion
            && _accountCredentialKey == _tokens.CredentialKey;

        /// <summary>
        /// The id gets a "cloud:" prefix, the unprefixed note id is kept as its own argument, and
        /// the origin is "cloud"; note id 42 gives id "cloud:42".
        /// </summary>
        private static StoredMnemonic ToStoredMnemonic(MemoNote note, string? accountKey) =>
            new StoredMnemonic("cloud:" + note.Id, note.NoteType, note.Text, note.Id, "cloud", accountKey);

        private sealed partial class MnemonicEditorContext
        {
            public StoredMnemonic note = null!;
            public MainWindow Owner = null!;
            public string word = null!;
            public string? accountKey;
            public int account;
            /// <summary>
            /// Created on the first save and reused; it matches by the id of the edited note.
            /// </summary>
            public Predicate<StoredMnemonic>? ItemMatcher;

            internal void SaveNote(StoredMnemonic value)
            {
                // A local copy of the stored notes, used only for re-rendering; persistence goes
                // through SaveEdit.
                var notes = Owner._mnemonics.Get(word, accountKey).ToList();
                // The entry is found by the original note's id, not by value's id, so an edit that
                // changes the id still replaces the old entry, and a missing entry is appended.
                int index = notes.FindIndex(ItemMatcher ??= new Predicate<StoredMnemonic>(MatchesNote));
                if (index < 0) notes.Add(value);
                else notes[index] = value;
                Owner._mnemonics.SaveEdit(word, value, accountKey);
                // The cache key is the credential (or "offline"), a colon and the lower-cased
                // word, so "Port" offline removes "offline:port" and the next lookup fetches fresh
                // notes.
                Owner._cloudCache.Remove((Owner._accountCredentialKey ?? "offline") + ":" + word.ToLowerInvariant());
                // Notes are re-rendered only if the edited word is still the one on screen, and
                // the hint reflects whether the saved note is a cloud note.
                if (word == Owner._word)
                {
                    Owner.RenderNotes(word, notes, value.Origin == "cloud");
                    Owner.NotesHintText.Text = value.Origin == "cloud" ? "已同步到墨墨。" : "已保存到本机。";
                }
            }

            internal bool MatchesNote(StoredMnemonic item) => item.Id == note.Id;

            /// <summary>
            /// Forwards to MainWindow so the editor can open a guide entry by id.
            /// </summary>
            internal void OpenGuide(string id) => Owner.OpenRootAffixGuide(id);
        }
    }
}
