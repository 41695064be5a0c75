/*
 * Builds the clickable root-and-affix breakdown for a word, loads and edits mnemonic notes from
 * the local store and the cloud, runs the onboarding tour, and plays word and sentence audio.
 * Clicking a part chip opens a family drawer built from the breakdown's family lists and grouped
 * with a priority word set; the drawer's practice button opens a same-root practice dialog. Note
 * loading draws local notes first, then replaces them with cloud notes. Each load is stamped with
 * a version, the account version and the credential, and results that no longer match these are
 * dropped. Opening the editor bumps that version and cancels the load, so a late cloud result
 * cannot overwrite a fresh local save. Speech requests cancel the previous one first and are
 * tracked in a single field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Input;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex
{
    public partial class MainWindow : Window
    {
        /// <summary>把词根/词缀行渲染为可点击的构词组合。</summary>
        FrameworkElement BuildMnemonicParts(string currentWord, MnemonicBreakdown breakdown)
        {
            // Both styles are looked up in application resources and become null if the key is
            // missing or there is no current Application. A null chip style leaves the chips with
            // the default button look.
            var chipStyle = Application.Current?.TryFindResource("MorphemeChipButton") as Style;
            var pillStyle = Application.Current?.TryFindResource("PillButton") as Style;
            var panel = new StackPanel();
            // Holds the part chips, the "＋" separators, the arrow and the summary card. The
            // summary is added last, so ExpandLastChild stretches it to fill the remaining space,
            // with at least 190 units of width.
            var wrap = new MorphemeWrapPanel { HorizontalSpacing = 7, VerticalSpacing = 8, ExpandLastChild = true, LastChildMinWidth = 190 };

            // This explanation sits inside the summary card. ToggleFamily shows or hides it
            // depending on breakdown.Complex.
            var detail = new TextBlock
            {
                Text = breakdown.Explanation,
                FontSize = 12.5,
                LineHeight = 19,
                TextWrapping = TextWrapping.Wrap
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            // Starts collapsed under the explanation. Nothing in this method fills it or makes it
            // visible.
            var cognatesRow = new WrapPanel { Margin = new Thickness(0, 7, 0, 0), Visibility = Visibility.Collapsed };
            // A single drawer below the chip row is shared by every chip, so opening one part's
            // family replaces whatever family was shown before. It stays collapsed until a chip is
            // clicked.
            var familyDrawer = new Border
            {
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(12, 10, 12, 8),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed
            };
            familyDrawer.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            familyDrawer.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            var familyDrawerContent = new StackPanel();
            var drawerHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
            // Hidden by default. ToggleFamily shows it only when at least one grouped family is
            // practiceable.
            var familyPracticeBtn = new Button
            {
                Content = "练这组",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(8, 0, 0, 0),
                Visibility = Visibility.Collapsed,
                ToolTip = "把这组同根词放在一起对比词缀并做辨析小测"
            };
            var grpAccent = Application.Current?.TryFindResource("AccentButton") as Style;
            // The accent style is applied only when the resource exists; otherwise the button
            // keeps its default style.
            if (grpAccent != null) familyPracticeBtn.Style = grpAccent;
            // The button is docked right and added before the header text, so the header fills the
            // space left of the button.
            DockPanel.SetDock(familyPracticeBtn, Dock.Right);
            drawerHeader.Children.Add(familyPracticeBtn);
            var familyHeader = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            familyHeader.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            drawerHeader.Children.Add(familyHeader);
            var familyWrap = new WrapPanel();
            familyDrawerContent.Children.Add(drawerHeader);
            familyDrawerContent.Children.Add(familyWrap);
            familyDrawer.Child = familyDrawerContent;
            // Keyed by part index, but only parts with a meaning get a chip and an entry. Linking
            // parts are skipped, so keys can have gaps, for example 0 and 2 when part 1 is a
            // linking part.
            var buttons = new Dictionary<int, (Button, MnemonicPart)>();
            var selected = new HashSet<int>();
            // These two locals are captured by ToggleFamily and by the practice button handler.
            // Together they identify the family currently open in the drawer, and both are null
            // while the drawer is closed.
            string expandedFamilyKey = null;
            MnemonicPart expandedFamilyPart = null;
            familyPracticeBtn.Click += (_, _) =>
            {
                // Practising needs an open family. A click with nothing expanded does nothing.
                if (expandedFamilyPart != null)
                    OpenMorphemePractice(expandedFamilyPart.Form, expandedFamilyPart.Meaning, currentWord);
            };

            // 点击某个部件时：把该部件的同根词展开到下方抽屉（同一时间仅展开一个）
            void ToggleFamily(MnemonicPart part)
            {
                // Form and meaning together identify a family. Two chips with the same form but
                // different meanings, such as "re|back" and "re|again", count as different
                // families.
                var key = part.Form + "|" + part.Meaning;
                // Clicking the chip that is already open closes the drawer. It also puts the
                // explanation and the part simplification back to their collapsed state.
                if (expandedFamilyKey == key)
                {
                    // 再次点击 → 收起抽屉 + 详解
                    expandedFamilyKey = null;
                    expandedFamilyPart = null;
                    familyDrawer.Visibility = Visibility.Collapsed;
                    familyPracticeBtn.Visibility = Visibility.Collapsed;
                    breakdown.ForceComplex = false;
                    detail.Visibility = Visibility.Visible;
                    // Only linkable parts are touched. Any that are not simplified are switched
                    // back to simplified before the selection visuals refresh.
                    foreach (var part2 in breakdown.Parts)
                        if (part2.Linkable && !part2.Simplified) part2.Simplified = true;
                    UpdateMnemonicSelection();
                    return;
                }
                // Any other open family is replaced directly, without a separate collapse step.
                expandedFamilyKey = key;
                expandedFamilyPart = part;
                // The explanation and the linkable parts' Simplified flags follow
                // breakdown.Complex. A complex breakdown keeps its explanation visible and marks
                // linkable parts simplified; a simple one hides the explanation and un-simplifies
                // them.
                detail.Visibility = breakdown.Complex ? Visibility.Visible : Visibility.Collapsed;
                breakdown.ForceComplex = breakdown.Complex;
                foreach (var part2 in breakdown.Parts)
                    if (part2.Linkable) part2.Simplified = breakdown.Complex;

                MorphemeFamily[] members;
                (string group, bool chain, string linkText, int linkCount) header;
                bool practiceGroup = false;
                // An empty meaning marks a linking part. Its link text comes from the first part
                // that has a Links list, and Single requires that list to hold exactly one link,
                // otherwise it throws.
                if (part.Meaning.Length == 0)
                {
                    var count = breakdown.Parts.FirstOrDefault(p => p.Links != null)?.Links
                        .Single()
                        .Text;
                    // Keeps non-prefix family words with a spelling whose Relation matches this
                    // form, ignoring case. When a link text exists, a word must also carry a link
                    // with that same text.
                    members = breakdown.Family
                        .Where(w => !w.Prefix && w.Spelling != null && w.Spelling.Length > 0
                                    && w.Relation.Equals(part.Form, StringComparison.OrdinalIgnoreCase)
                                    && (count == null || (w.Links != null && w.Links.Any(l => l.Text == count))))
                        .ToArray();
                    // In this branch the link text is read as an integer count with int.Parse,
                    // which throws on non-numeric text. The meaningful-part branch uses TryParse
                    // instead.
                    if (count != null && members.Length > 0)
                        header = ("可串联为：", true, count, int.Parse(count));
                    else
                    {
                        // Without a matching chain, the drawer falls back to every family word in
                        // the whole-root bucket, under a plain, non-chain header.
                        members = breakdown.Family.Where(w => w.Bucket == MnemonicFamilyBucket.WholeRootJourney).ToArray();
                        header = ("语源靠近：", false, "", 0);
                    }
                    // Practice grouping is requested only when a real chain was found, not for the
                    // bucket fallback.
                    practiceGroup = count != null && members.Length > 0;
                }
                else
                {
                    // For a meaningful part, a family word qualifies when it is a non-prefix word
                    // with a spelling and one of its links has text equal to the part's meaning.
                    members = breakdown.Family
                        .Where(w => !w.Prefix && w.Spelling != null && w.Spelling.Length > 0
                                    && w.Links != null && w.Links.Any(l => l.Text == part.Meaning))
                        .ToArray();
                    // The link count is the meaning parsed as a number, or 0 otherwise: a meaning
                    // of "3" gives 3, and "look" gives 0. A null group label is always overwritten
                    // by one of the fallbacks below.
                    header = members.Length > 0
                        ? ("可串联为：", true, part.Meaning, int.TryParse(part.Meaning, out var linkCount) ? linkCount : 0)
                        : (null, false, "", 0);
                    practiceGroup = members.Length > 0;
                }

                // 没有串联家族、但同为词缀多义 → 渲染「同词同义、词缀不同」的替代家族
                if (members.Length == 0
                    && part.Meaning.Length > 0
                    && breakdown.AffixFamily.Count > 0
                    && breakdown.AffixFamily.Any(word => word.Sibling))
                {
                    members = breakdown.AffixFamily.ToArray();
                    header = ("同词不同词缀：", false, "", 0);
                    familyHeader.Visibility = Visibility.Visible;
                    detail.Visibility = breakdown.Complex ? Visibility.Visible : Visibility.Collapsed;
                }

                // 该部件仍没着落 → 兜底显示空行，至少给出明确提示
                if (members.Length == 0)
                {
                    header = ("暂无同词族变体：", false, "", 0);
                    familyPracticeBtn.Visibility = Visibility.Collapsed;
                }

                // Setting Text replaces any existing inlines, so runs from a previous expansion do
                // not pile up before the chain runs are appended.
                familyHeader.Text = header.chain ? "" : header.group;
                if (header.chain)
                {
                    familyHeader.Inlines.Add(new Run("可串联为：") { Foreground = Brush("#38B8F6"), FontWeight = FontWeights.SemiBold });
                    familyHeader.Inlines.Add(new Run("  +" + header.linkText) { Foreground = Brush("#0A7FAD") });
                }

                familyHeader.Visibility = Visibility.Visible;
                // The previous family's groups are cleared before the new ones are added.
                familyWrap.Children.Clear();
                // The priority set is rebuilt on each expansion, so it reflects the current search
                // history, stubborn words and notepad cache.
                var practice = BuildPriorityWordSet();
                var groups = MnemonicFamilyGrouper.Group(members, 6, practice, null, practiceGroup);
                // Whether the grouped result is practiceable decides the button's visibility here,
                // overriding the earlier collapse in the empty-members fallback.
                familyPracticeBtn.Visibility = groups.Any(g => g.Practiceable) ? Visibility.Visible : Visibility.Collapsed;
                foreach (var familyGroup in groups)
                    familyWrap.Children.Add(BuildFamilyGroup(currentWord, familyGroup));
                familyDrawer.Visibility = Visibility.Visible;
                UpdateMnemonicSelection();
            }
            // One element is added per part, and every part after the first is preceded by a "＋"
            // separator.
            for (int i = 0; i < breakdown.Parts.Count; i++)
            {
                // The index is copied per iteration for the dictionary key. The per-iteration p is
                // what the click closure captures.
                var choice = i;
                var p = breakdown.Parts[i];
                if (choice > 0)
                {
                    wrap.Children.Add(new TextBlock
                    {
                        Text = "＋",
                        FontSize = 14, FontWeight = FontWeights.Bold,
                        Foreground = Brush("#6CA9CC"), VerticalAlignment = VerticalAlignment.Center
                    });
                }
                // Linking parts are drawn as plain, muted, non-clickable boxes. They get no chip,
                // no dictionary entry and no click handler.
                if (p.Meaning.Length == 0)
                {
                    var linking = new Border
                    {
                        Padding = new Thickness(11, 7, 11, 7),
                        BorderThickness = new Thickness(1.5),
                        CornerRadius = new CornerRadius(10),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock { Text = p.Form, FontSize = 14.5, FontWeight = FontWeights.Bold }
                    };
                    linking.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                    linking.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                    ((TextBlock)((Border)linking).Child).SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                    wrap.Children.Add(linking);
                    continue;
                }

                var content = new StackPanel { Orientation = Orientation.Vertical };
                var form = new TextBlock { Text = p.Form, FontSize = 15, FontWeight = FontWeights.Bold };
                form.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                var meaning = new TextBlock
                {
                    Text = p.Meaning,
                    FontSize = 11.5,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 185
                };
                meaning.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                content.Children.Add(form);
                content.Children.Add(meaning);

                // The tooltip prefers the part's focus explanation and falls back to its meaning.
                var chip = new Button
                {
                    Content = content,
                    Style = chipStyle,
                    BorderBrush = Brush("#38B8F6"),
                    BorderThickness = new Thickness(1.5),
                    Effect = CreateGlowEffect(0.15),
                    ToolTip = p.FocusExplanation ?? p.Meaning,
                    VerticalAlignment = VerticalAlignment.Center
                };
                chip.SetResourceReference(Control.BackgroundProperty, "PillBgBrush");
                // Gives screen readers a name built from the form plus a hint that the chip is
                // clickable.
                AutomationProperties.SetName(chip, p.Form + "，点击查看或组合构词含义");
                buttons.Add(choice, (chip, p));
                wrap.Children.Add(chip);

                // Each chip toggles its own part's family in the shared drawer.
                chip.Click += (_, _) => ToggleFamily(p);
            }

            // The arrow separates the parts from the summary card that shows the resulting word.
            wrap.Children.Add(new TextBlock
            {
                Text = "→",
                FontSize = 14.5, FontWeight = FontWeights.Bold,
                Foreground = Brush("#6CA9CC"), VerticalAlignment = VerticalAlignment.Center
            });
            var detailStack = new StackPanel { Orientation = Orientation.Vertical };
            var resultWord = breakdown.Word;
            // The title is added only for a non-empty word, so the card may show the explanation
            // alone.
            if (resultWord != null && resultWord.Length > 0)
            {
                var title = new TextBlock { Text = resultWord, FontSize = 14.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2) };
                title.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
                detailStack.Children.Add(title);
            }
            detailStack.Children.Add(detail);
            detailStack.Children.Add(cognatesRow);
            // The summary card is clickable, as the hand cursor and tooltip indicate. Its click
            // handler switches the breakdown between full and simplified display.
            var summary = new Border
            {
                Padding = new Thickness(13, 8, 13, 8),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = "点击还原完整构词解释",
                Child = detailStack
            };
            summary.SetResourceReference(Border.BackgroundProperty, "AccentWashBrush");
            summary.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
            // The flag comes from whether the card's tooltip equals the simplify prompt. When the
            // flag is true, every linkable part is un-simplified and the breakdown is forced
            // complex; otherwise linkable parts go back to simplified.
            summary.MouseLeftButtonUp += (_, _) =>
            {
                var supzClick = summary.ToolTip == "点击一次查看精简构词解释";
                breakdown.ForceComplex = supzClick;
                if (supzClick)
                {
                    foreach (var part in breakdown.Parts)
                        if (part.Linkable) part.Simplified = false;
                }
                else
                {
                    foreach (var part in breakdown.Parts)
                        if (part.Linkable && !part.Simplified) part.Simplified = true;
                }
                UpdateMnemonicSelection();
            };
            wrap.Children.Add(summary);
            panel.Children.Add(wrap);
            // The drawer is stacked under the chip row, so it opens below all of the parts.
            panel.Children.Add(familyDrawer);
            return panel;
        }

        /// <summary>
        /// Returns the case-insensitive union of searched words, stubborn word spellings and words
        /// found in cached notepad content. Entries differing only in case collapse, so "Apple" and
        /// "apple" become one entry; blank history entries and spellings are skipped.
        /// </summary>
        private HashSet<string> BuildPriorityWordSet()
        {
            var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in _preferences.SearchHistory)
                if (!string.IsNullOrWhiteSpace(h.Word)) words.Add(h.Word);
            // The stubborn word list may not be loaded yet, in which case it is skipped.
            if (_stubbornWords != null) foreach (var w in _stubbornWords.Words)
                if (!string.IsNullOrWhiteSpace(w.Spelling)) words.Add(w.Spelling);
            foreach (var entry in _notepadCache)
                foreach (var word in NotepadContent.Words(entry.Value.Item2.Content)) words.Add(word);
            return words;
        }

        /// <summary>练这组：把一组同根词放在一起做辨析练习。
        /// 组内某词不认识 → 直接查词。</summary>
        private void OpenMorphemePractice(string form, string meaning, string currentWord)
        {
            // Builds a practice group from the mnemonic store, passing a meaning lookup that
            // yields null for words the dictionary does not know, plus the priority set. A null
            // result means there are too few same-root words, and only a status message is shown.
            var group = MorphemeGroupPractice.Build(_mnemonics, form, meaning, currentWord,
                w => _dictionary.Lookup(w)?.DisplayMeaning, BuildPriorityWordSet(), 6);
            if (group == null)
            {
                StatusText.Text = $"「{form}」同根词数量不足，暂无法组成辨析练习。";
                return;
            }
            // The dialog can speak a word as a single-word pronunciation and load an unfamiliar
            // word into the main view. That load is started without being awaited.
            var dialog = MorphemeGroupPracticeDialog.Build(this, group, (w, accent) => PlaySpeechAsync(w, accent, false), w =>
            {
                LoadWordAsync(w, true, true, null, false, false);
            });
            // The dialog is modal, so this method returns only after it closes.
            dialog.ShowDialog();
        }

        /// <summary>
        /// The hint reports how many notes are currently displayed, or an editing prompt when there
        /// are none.
        /// </summary>
        string LocalNotesHint() => _displayedNotes.Length == 0
            ? "暂无助记，点击「编辑助记」添加。" : $"本地助记 · {_displayedNotes.Length} 条";

        private async Task LoadLocalAndCloudNotesAsync(string word, CancellationToken cancellation)
        {
            // The previous load's source is cancelled and disposed, so only one notes load is
            // active. The new source is linked to the caller's token, so cancelling either one
            // stops this load.
            _notesCts?.Cancel();
            _notesCts?.Dispose();
            _notesCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            var token = _notesCts.Token;
            // Version, account version and credential are snapshots. After each await, IsCurrent
            // compares them to the live values, so a newer load, an account change or a word
            // change makes this load quit silently.
            var version = ++_notesVersion;
            var accountVersion = _accountVersion;
            var credential = _accountCredentialKey;
            // A snapshot credential that no longer matches the token store's means the account is
            // out of sync. Expiry is checked and nothing is rendered.
            if (credential != _tokens.CredentialKey)
            {
                CheckAccountExpiry();
                return;
            }
            // Cache entries are per credential and lowercase word. With no credential, "Apple"
            // becomes "offline:apple".
            var cacheKey = (credential ?? "offline") + ":" + word.ToLowerInvariant();
            var accountKey = MnemonicAccountKey;

            // Local notes are drawn right away, before any network call, so the panel never waits
            // on the cloud.
            RenderNotes(word, _mnemonics.Get(word, accountKey));
            NotesHintText.Text = LocalNotesHint();
            // Without cloud access or a token, the method stops after the local render. A store
            // load warning, if any, is appended to the hint.
            if (!_allowCloud || !_tokens.HasToken)
            {
                SetAccountStatus(_allowCloud ? InactiveAccountStatus : "离线模式");
                StatusText.Text = "查词完成。";
                if (_mnemonics.LoadWarning != null) NotesHintText.Text += " · " + _mnemonics.LoadWarning;
                return;
            }
            NotesHintText.Text = "正在加载云端助记…";
            // The study task starts as already completed, so the await in finally is harmless when
            // no study lookup was started.
            var studyStarted = false;
            var studyTask = Task.CompletedTask;

            try
            {
                Vocabulary vocabulary;
                IReadOnlyList<MemoNote> notes;
                (DateTime, Vocabulary, IReadOnlyList<MemoNote>) cached;
                // Cloud results are reused for five minutes: an entry stored four minutes ago is
                // used, while one stored six minutes ago is fetched again.
                if (_cloudCache.TryGetValue(cacheKey, out cached)
                    && DateTime.UtcNow - cached.Item1 < TimeSpan.FromMinutes(5))
                {
                    vocabulary = cached.Item2;
                    notes = cached.Item3;
                }
                else
                {
                    // After every network await, cancellation and IsCurrent are checked before
                    // shared state is touched.
                    vocabulary = await _api.ResolveWordAsync(word, token);
                    if (token.IsCancellationRequested
                        || !IsCurrent(version, accountVersion, credential, word)) return;
                    _vocabulary = vocabulary;
                    // Today's study status is loaded as soon as the vocabulary is known, running
                    // alongside the notes request.
                    studyTask = LoadTodayStudyStatusAsync(word, vocabulary);
                    studyStarted = true;
                    // An unresolved word yields an empty notes list without a second request.
                    notes = vocabulary == null
                        ? Array.Empty<MemoNote>()
                        : await _api.GetNotesAsync(vocabulary.Id, token);
                    token.ThrowIfCancellationRequested();
                    if (!IsCurrent(version, accountVersion, credential, word)) return;
                    // Only results that are still current are cached.
                    _cloudCache[cacheKey] = (DateTime.UtcNow, vocabulary, notes);
                }
                if (!IsCurrent(version, accountVersion, credential, word)) return;
                _vocabulary = vocabulary;
                // On a cache hit the study lookup has not started yet, so it is started here.
                if (!studyStarted)
                {
                    studyTask = LoadTodayStudyStatusAsync(word, vocabulary);
                    studyStarted = true;
                }
                SetAccountStatus("已连接");
                // Blank cloud notes are dropped. Ids take the form "word id:note id", with "cloud"
                // replacing an empty word id, so note "42" without a word id becomes "cloud:42".
                // The created date is formatted as year-month-day, and the update time falls back
                // to the creation time.
                var cloudNotes = notes
                    .Where(note => !string.IsNullOrWhiteSpace(note.Text))
                    .Select(note => new StoredMnemonic(
                        (string.IsNullOrEmpty(note.WordId) ? "cloud" : note.WordId) + ":" + note.Id,
                        note.Type, note.Text, note.CreatedUtc.HasValue
                            ? note.CreatedUtc.Value.ToString("yyyy-MM-dd") : null, "cloud",
                        note.CreatedUtc, note.UpdatedUtc ?? note.CreatedUtc))
                    .ToArray();
                // Cloud notes replace the displayed local ones and are cached for the account. A
                // file or permission failure only adds a "not saved locally" note to the hint.
                if (cloudNotes.Length > 0)
                {
                    RenderNotes(word, cloudNotes, true);
                    NotesHintText.Text = $"云端助记 · {cloudNotes.Length} 条";
                    // 云端有就覆盖缓存，没有就清掉旧缓存
                    try { if (accountKey != null) _mnemonics.SaveCloud(word, cloudNotes, accountKey); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { NotesHintText.Text += " · 未能保存到本机"; }
                }
                else
                {
                    // An empty cloud result clears this word's cached cloud notes, and the local
                    // notes are then redrawn.
                    if (accountKey != null) _mnemonics.SaveCloud(word, Array.Empty<StoredMnemonic>(), accountKey);
                    RenderNotes(word, _mnemonics.Get(word, accountKey));
                    NotesHintText.Text = LocalNotesHint();
                }
                StatusText.Text = "查词完成";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from a load that is no longer current are ignored. Otherwise the hint
                // shows the local count plus the error. If the study lookup never started, it is
                // marked failed for this word.
                if (!IsCurrent(version, accountVersion, credential, word)) return;
                NotesHintText.Text = LocalNotesHint() + " · " + UserError(ex);
                SetAccountError(ex);
                if (!studyStarted) FailTodayStudyLookup(word, ex);
            }
            finally { await studyTask; }
        }

        private void EditNotesButton_Click(object sender, RoutedEventArgs e)
        {
            // Edits the first displayed note. With no notes, the null argument makes the editor
            // create a new local note.
            OpenMnemonicEditor(_displayedNotes.FirstOrDefault());
        }

        private void OpenMnemonicEditor(StoredMnemonic original)
        {
            // A null editor, returned when the window is not ready or the word is invalid, means
            // nothing opens.
            CreateMnemonicEditor(original)?.ShowDialog();
        }

        /// <summary>创建助记编辑器（不打开）。</summary>
        internal Window CreateMnemonicEditor(StoredMnemonic original)
        {
            // The word, account version and account key are captured now, so the save callback can
            // detect that any of them changed while the editor was open.
            if (!_ready || !ValidWord(_word)) return null;
            var word = _word;
            var account = _accountVersion;
            var accountKey = MnemonicAccountKey;
            // A new note gets a "local:" id followed by a GUID written as 32 hex digits without
            // dashes, empty text and local origin.
            var current = original ?? new StoredMnemonic("local:" + Guid.NewGuid().ToString("N"), "词根词缀", "", null, "local", null);
            _notesVersion++; // 打开编辑器时作废正在进行的“加载云端助记”——否则它稍后会用旧内容覆盖刚保存的本地助记
            _notesCts?.Cancel();
            NotesHintText.Text = LocalNotesHint();
            // The callback receives the edited text, the note type and whether the user asked to
            // switch account after saving.
            return MnemonicEditor.Build(this, word, current.NoteType, current.Text,
               _allowCloud && _tokens.HasToken, async (text, noteType, switchUser) =>
            {
                // If the word or account changed since opening, or there is no account key,
                // nothing is saved here and the edit is handed to the pending account switch.
                if (_word != word || _accountVersion != account || accountKey == null)
                {
                    SwitchPendingAccount(text, noteType, switchUser);
                    return;
                }
                // 先写入本地
                MnemonicStore.LocalRecord? local = null;
                // Non-empty text is saved locally first. Empty text deletes a local-origin note,
                // while a cloud-origin note with empty text goes on to the cloud save below.
                if (text.Length > 0)
                {
                    local = _mnemonics.Save(word, current.Id, text, noteType, accountKey);
                }
                else if (current.Origin != "cloud") _mnemonics.Delete(word, current.Id, accountKey);
                if (_ready) RenderNotes(word, _mnemonics.Get(word, accountKey));
                // Switching is refused when a non-empty local-origin note failed to save locally,
                // which the store signals by returning null.
                if (switchUser)
                {
                    if (local == null && text.Length > 0 && current.Origin != "cloud")
                    {
                        StatusText.Text = "助记未保存，未切换账号。";
                        return;
                    }
                    if (current.Origin == "cloud" && text.Length > 0)
                        StatusText.Text = "本地备份已保存。切换后将按云端规则同步。";
                    SwitchPendingAccount(text, noteType, switchUser);
                    return;
                }
                // Without cloud access the local save is final, and the hint reports either the
                // note count or the deletion.
                if (!_allowCloud || !_tokens.HasToken)
                {
                    var hint = text.Length > 0 ? LocalNotesHint() : "本机助记已删除。";
                    if (_mnemonics.LoadWarning != null) hint += " · " + _mnemonics.LoadWarning;
                    NotesHintText.Text = hint;
                    StatusText.Text = "已保存到本机。";
                    return;
                }

                try
                {
                    // Reuses the vocabulary from the last notes load and resolves the word only
                    // when none is cached.
                    var vocabulary = _vocabulary;
                    if (vocabulary == null) vocabulary = await _api.ResolveWordAsync(word);
                    // The word and account are checked again after the await. A change raises an
                    // error so the catch block reports it instead of saving to the wrong entry.
                    if (_word != word || _accountVersion != account)
                        throw new InvalidOperationException("账号状态已变更。");
                    var cloud = await _api.SaveNoteAsync(vocabulary.Id, current.Id, text, noteType);
                    const string cloudOrigin = "cloud";
                    // The synced note uses the same id scheme as cloud loading. Missing cloud
                    // dates fall back to the original note's dates, and the update time finally
                    // falls back to now.
                    var synced = new StoredMnemonic(
                        (string.IsNullOrEmpty(cloud.WordId) ? "cloud" : cloud.WordId) + ":" + cloud.Id,
                        noteType, text, cloud.CreatedUtc?.ToString("yyyy-MM-dd") ?? current.CreatedDate,
                        cloudOrigin, cloud.CreatedUtc ?? current.CreatedUtc,
                        cloud.UpdatedUtc ?? cloud.CreatedUtc ?? DateTime.UtcNow);
                    // When the local save replaced an earlier record whose id differs from the
                    // cloud id, that record is written with empty text, so the note is not kept
                    // under both ids.
                    if (local != null && local.Value.Original != null && local.Value.Original.Id != synced.Id)
                        _mnemonics.Save(word, local.Value.Original.Id, "", local.Value.Original.NoteType, accountKey);
                    _mnemonics.SaveCloud(word, new[] { synced }, accountKey);
                    _ready = true;
                    if (!switchUser && _word != null) RenderNotes(_word, _mnemonics.Get(_word, accountKey));
                    NotesHintText.Text = (_onboardingTour?.IsEditorStep == true ? "教程保存已完成" : "已保存到本机和云端");
                    StatusText.Text = "助记已保存。";
                }
                catch (Exception ex)
                {
                    // On a cloud failure the local copy stays in place, and the hint shows the
                    // local count plus the error.
                    if (_ready) RenderNotes(_word, _mnemonics.Get(_word, accountKey));
                    NotesHintText.Text = LocalNotesHint() + " · " + UserError(ex);
                    StatusText.Text = "云端保存失败。";
                    return;
                }
            });
        }

        internal OnboardingTour ActiveTour => _onboardingTour;

        /// <summary>
        /// Starts only when no tour is running, the window is ready, and no add or refresh is in
        /// progress. The current view is captured, and the global shortcut, hover lookup and
        /// translation are suspended for the tour's duration.
        /// </summary>
        internal void StartOnboarding()
        {
            if (_onboardingTour != null || !_ready || _adding || _refreshing) return;
            var origin = CaptureView();
            _editingSettings = true;
            ReleaseGlobalShortcut();
            if (_hover != null) _hover.Enabled = false;
            CancelTranslation();
            _navigating = true;
            // Each step receives a factory, so its target elements are resolved when the step is
            // shown, not when the tour is built.
            _onboardingTour = new OnboardingTour(new[]
            {
                new TourStep("查词、助记与例句", "输入英文或中文查词。在助记里点击词根或词缀查看含义，也可点击例句旁的“朗读”听整句。", () => new TourSpot(WordHeaderText, HomeScroll)),
                new TourStep("登录与切换账号", "在这里登录墨墨。选择已保存的账号即可切换。", () => new TourSpot(AuthPillText, AuthPillText)),
                new TourStep("顽固单词", "在“全部”中筛选或排序，也可开始卡片自测。每组 10 词，翻面核对后选择认识、模糊或忘记。", () => new TourSpot(StubbornWordsPanel, HomeScroll, false, StubbornWordsFilter, StubbornWordsPanel)),
                new TourStep("收藏与管理云词本", "点击“加入云词本”收藏，进入“查看 / 编辑”管理单词和查看释义。", () => new TourSpot(WordbookButton, WordbookButton)),
                new TourStep("今日学习", "查看待学和复习进度，可搜索单词或遮住释义。选词后确认添加到今日新学。", () => new TourSpot(StudyTodayButton, StudyTodayButton)),
                new TourStep("今日新学", "将生词加入墨墨今日新学，添加前请按提示开启手机端同步。", () => new TourSpot(NewTodayButton, NewTodayButton)),
                new TourStep("段落翻译", "输入一段文字，点击“翻译”。", () => new TourSpot(TranslateInput, TranslatePanel, false, TranslationButton, TranslatePanel)),
                new TourStep("截图翻译", "按 " + ShortcutLabel("screenshot") + "，框选屏幕上的英文即可翻译。", () => new TourSpot(TranslatePanel, TranslatePanel, true)),
                new TourStep("鼠标取词", "开启后，将鼠标停在英文单词上即可查看释义。登录并选好云词本后，可在浮窗里点击“收藏”。", () => new TourSpot(HoverLookupOption, MoreMenu)),
                new TourStep("剪贴板查词", "开启后，选中文字连按两次 Ctrl+C，或按 " + ShortcutLabel("clipboard") + " 查询。", () => new TourSpot(ReadClipboardOption, MoreMenu)),
                new TourStep("考试倒计时", "开启后填写考试名称和日期，即可在标题栏查看倒计时。", () => new TourSpot(ExamCountdownOption, MoreMenu)),
                new TourStep("主页与下载", "在这里打开软件主页，也可以直接去夸克下载新版。", () => new TourSpot(HelpPillText, HelpPillText))
            }, () =>
            {
                // The completion callback undoes the setup: it clears the editing flag, lets hover
                // lookup re-evaluate its enabled state, restores the captured view and reapplies
                // preferences. It then marks onboarding completed and refreshes the home view when
                // ready.
                _editingSettings = false;
                _hover?.UpdateEnabled();
                RestoreView(origin);
                ApplyEffectivePreferences();
                _preferences.OnboardingCompleted = true;
                if (_ready) RefreshHomeContext();
            }, _desktopIntegration);
            _onboardingTour.Start();
        }

        private void StopOnboardingOnExit()
        {
            // Exiting during a tour counts it as completed. The tour is disposed, and any tour
            // settings window is closed after its field is cleared.
            if (_onboardingTour != null) _preferences.OnboardingCompleted = true;
            _onboardingTour?.Dispose();
            _onboardingTour = null;
            var settings = _tourSettings;
            _tourSettings = null;
            settings?.Close();
        }

        private async void SpeakButton_Click(object sender, RoutedEventArgs e)
        {
            var spokenEntry = _word;
            // Word pronunciation plays only on the home view for a valid word. The British button
            // selects the British accent, and any other sender plays American.
            if (_viewTarget != ViewTarget.Home || !ValidWord(spokenEntry)) return;
            var accent = sender == SpeakBritishButton
                ? EnglishAccent.British : EnglishAccent.American;
            await PlaySpeechAsync(spokenEntry, accent);
        }

        private async Task SpeakExampleAsync(Button button, string sentence)
        {
            // A disabled button means a sentence is already loading, so repeated clicks are
            // ignored.
            if (!button.IsEnabled || string.IsNullOrWhiteSpace(sentence)) return;
            var rotation = new RotateTransform();
            var icon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 11,6 A 5,5 0 1 1 6,1"),
                Width = 12,
                Height = 12,
                Stroke = Brush("#087FAF"),
                StrokeThickness = 1.5,
                RenderTransform = rotation,
                RenderTransformOrigin = new Point(0.5, 0.5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            var loading = new StackPanel { Orientation = Orientation.Horizontal };
            loading.Children.Add(icon);
            loading.Children.Add(new TextBlock { Text = "朗读", VerticalAlignment = VerticalAlignment.Center });
            // The spinner rotates only when client-area animation is enabled and high contrast is
            // off; otherwise the icon stays still.
            if (SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast)
                rotation.BeginAnimation(RotateTransform.AngleProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 360,
                        TimeSpan.FromMilliseconds(850))
                    { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            // The original content is kept so the finally block can restore the button, its
            // automation name and its enabled state after playback succeeds or fails.
            var originalContent = button.Content;
            button.IsEnabled = false;
            button.Content = loading;
            AutomationProperties.SetName(button, "正在加载例句语音");
            try { await PlaySpeechAsync(sentence, EnglishAccent.American, true); }
            finally
            {
                rotation.BeginAnimation(RotateTransform.AngleProperty, null);
                button.Content = originalContent;
                button.ClearValue(AutomationProperties.NameProperty);
                button.IsEnabled = true;
            }
        }

        private async Task PlaySpeechAsync(string text, EnglishAccent accent, bool isSentence = false)
        {
            // 每次发起请求都先取消上一次，防止旧请求的 finally 误清除新请求信号
            StopPronunciation();
            // The previous request is stopped even in offline mode, before the offline message is
            // shown.
            if (!_allowCloud) { StatusText.Text = "离线时无法播放语音。"; return; }
            var label = isSentence ? "例句" : AccentLabel(accent);
            // The request is stored in the field so StopPronunciation can cancel it. The finally
            // block clears the field only if it still holds this request, so a newer request keeps
            // its own.
            using var request = new CancellationTokenSource();
            _pronunciationRequest = request;
            StatusText.Text = isSentence ? "正在加载例句语音…" : "正在加载发音…";
            try
            {
                byte[] audio = isSentence
                    ? await _pronunciation.DownloadSentenceAsync(text, request.Token)
                    : await _pronunciation.DownloadAsync(text, accent, request.Token);
                // A request cancelled during the download discards its audio, because a newer
                // request has taken over.
                if (request.IsCancellationRequested) return;
                // A null download result is treated as the online voice being unavailable.
                if (audio == null) { StatusText.Text = "在线语音暂不可用，请稍后重试。"; return; }
                PlayPronunciation(audio, label);
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested) { return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
            {
                // Errors from a cancelled request are ignored. Other listed failures clear the
                // player and show a retry message.
                if (request.IsCancellationRequested) return;
                ClearPronunciationPlayer(); StatusText.Text = "未能播放语音，请稍后重试。";
            }
            finally { if (ReferenceEquals(_pronunciationRequest, request)) _pronunciationRequest = null; }
        }
    }
}
